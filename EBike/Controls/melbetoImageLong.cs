/*
 * An Image with three bindable commands: one for a click, one for a long press and one for the
 * release after a long press. The public Handle and Send methods are the entry points for whatever
 * code detects the touches. Each runs its matching command with a null parameter and does nothing
 * when no command is bound.
 */
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace EBike.Controls
{
    public class melbetoImageLong : Image
    {
        /// <summary>
        /// All three commands default to null with TwoWay binding.
        /// </summary>
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(propertyName: nameof(Command), returnType: typeof(ICommand), declaringType: typeof(melbetoImageLong), defaultValue: default(ICommand), defaultBindingMode: BindingMode.TwoWay);

        public static readonly BindableProperty CommandLongProperty = BindableProperty.Create(propertyName: nameof(CommandLong), returnType: typeof(ICommand), declaringType: typeof(melbetoImageLong), defaultValue: default(ICommand), defaultBindingMode: BindingMode.TwoWay);

        public static readonly BindableProperty CommandLongUpProperty = BindableProperty.Create(propertyName: nameof(CommandLongUp), returnType: typeof(ICommand), declaringType: typeof(melbetoImageLong), defaultValue: default(ICommand), defaultBindingMode: BindingMode.TwoWay);

        /// <summary>
        /// Execute is called without checking CanExecute, so the bound command decides for itself
        /// whether to act.
        /// </summary>
        public void HandleLongPress()
        {
            
            if (CommandLong != null)
                CommandLong.Execute(null);
        }

        public void HandleLongPressUp()
        {

            if (CommandLongUp != null)
                CommandLongUp.Execute(null);
        }

        public void SendClickedCommand()
        {
            Command?.Execute(null);
        }
        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        public ICommand CommandLong
        {
            get { return (ICommand)GetValue(CommandLongProperty); }
            set { SetValue(CommandLongProperty, value); }
        }
        
        public ICommand CommandLongUp
        {
            get { return (ICommand)GetValue(CommandLongUpProperty); }
            set { SetValue(CommandLongUpProperty, value); }
        }
    }
}
