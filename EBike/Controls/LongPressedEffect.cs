/*
 * A routing effect resolved under the id "EBike.Controls.LongPressedEffect", so platform effects
 * registered under that group and name are attached to the view. The attached Command and
 * CommandParameter properties let each view carry the data for that effect.
 */
using System.Windows.Input;
using Xamarin.Forms;

namespace EBike.Controls
{
    public class LongPressedEffect : RoutingEffect
    {
        public LongPressedEffect() : base("EBike.Controls.LongPressedEffect")
        {
        }

        /// <summary>
        /// The static Get and Set pairs follow the attached-property pattern, so XAML can set
        /// LongPressedEffect.Command on any element. Both properties default to null with TwoWay
        /// binding.
        /// </summary>
        public static readonly BindableProperty CommandProperty =
            BindableProperty.CreateAttached("Command", typeof(ICommand), typeof(LongPressedEffect), null, BindingMode.TwoWay);

        public static ICommand GetCommand(BindableObject view)
        {
            return (ICommand)view.GetValue(CommandProperty);
        }

        public static void SetCommand(BindableObject view, ICommand value)
        {
            view.SetValue(CommandProperty, value);
        }

        public static readonly BindableProperty CommandParameterProperty =
            BindableProperty.CreateAttached("CommandParameter", typeof(object), typeof(LongPressedEffect), null, BindingMode.TwoWay);

        public static object GetCommandParameter(BindableObject view)
        {
            return view.GetValue(CommandParameterProperty);
        }

        public static void SetCommandParameter(BindableObject view, object value)
        {
            view.SetValue(CommandParameterProperty, value);
        }
    }
}
