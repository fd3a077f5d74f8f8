// Stand-in for Xamarin.Forms (part 11: gesture recognizers and the members through which a host delivers taps and swipes).
// Written from the app's calls, not from Xamarin's code.
using System;
using System.ComponentModel;
using System.Windows.Input;

namespace Xamarin.Forms
{
    public interface IGestureRecognizer : INotifyPropertyChanged { }

    public class GestureRecognizer : Element, IGestureRecognizer { }

    public class TappedEventArgs : EventArgs
    {
        public TappedEventArgs(object parameter) { Parameter = parameter; }
        public object Parameter { get; }
    }

    public class SwipedEventArgs : EventArgs
    {
        public SwipedEventArgs(object parameter, SwipeDirection direction) { Parameter = parameter; Direction = direction; }
        public object Parameter { get; }
        public SwipeDirection Direction { get; }
    }

    public class TapGestureRecognizer : GestureRecognizer
    {
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(TapGestureRecognizer), null);
        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(TapGestureRecognizer), null);
        public static readonly BindableProperty NumberOfTapsRequiredProperty = BindableProperty.Create(nameof(NumberOfTapsRequired), typeof(int), typeof(TapGestureRecognizer), 1);

        public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
        public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }
        /// <summary>
        /// Only stored: nothing here counts taps, so a single SendTapped call runs the command and
        /// raises Tapped even when this is 2, whereas Xamarin's platform renderers wait for the
        /// required number of taps.
        /// </summary>
        public int NumberOfTapsRequired { get => (int)GetValue(NumberOfTapsRequiredProperty); set => SetValue(NumberOfTapsRequiredProperty, value); }

        public event EventHandler Tapped;

        // Host side: the user taps the view (null: the view the recognizer is attached to).
        public void SendTapped(View sender) => UiThread.Run(() =>
        {
            var parameter = CommandParameter;
            var cmd = Command;
            if (cmd != null && cmd.CanExecute(parameter)) cmd.Execute(parameter);
            Tapped?.Invoke(sender ?? Parent as View, new TappedEventArgs(parameter));
        });
    }

    public class SwipeGestureRecognizer : GestureRecognizer
    {
        public static readonly BindableProperty DirectionProperty = BindableProperty.Create(nameof(Direction), typeof(SwipeDirection), typeof(SwipeGestureRecognizer), default(SwipeDirection));
        public static readonly BindableProperty ThresholdProperty = BindableProperty.Create(nameof(Threshold), typeof(uint), typeof(SwipeGestureRecognizer), 100u);
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(SwipeGestureRecognizer), null);
        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(SwipeGestureRecognizer), null);

        public SwipeDirection Direction { get => (SwipeDirection)GetValue(DirectionProperty); set => SetValue(DirectionProperty, value); }
        /// <summary>
        /// Only stored: SendSwiped takes no distance, so every call counts as a swipe, while
        /// Xamarin's renderers report a swipe only once the finger has travelled past this
        /// threshold.
        /// </summary>
        public uint Threshold { get => (uint)GetValue(ThresholdProperty); set => SetValue(ThresholdProperty, value); }
        public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
        public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }

        public event EventHandler<SwipedEventArgs> Swiped;

        // Host side: the user swipes the view. A swipe in a direction the recognizer does not watch is ignored.
        public void SendSwiped(View sender, SwipeDirection direction) => UiThread.Run(() =>
        {
            if ((Direction & direction) == 0) return;
            var parameter = CommandParameter;
            var cmd = Command;
            if (cmd != null && cmd.CanExecute(parameter)) cmd.Execute(parameter);
            Swiped?.Invoke(sender ?? Parent as View, new SwipedEventArgs(parameter, direction));
        });
    }
}
