/*
 * A Frame that acts as a button. Tapping it, or swiping it in any direction, runs an internal
 * transition command that can spin icon labels and paths inside its content, shrink the frame
 * briefly, and in between execute the bindable Command with CommandParameter. Setting TapisNull to
 * true removes every gesture recognizer, so the frame stops reacting. Setting MergeTab to true
 * collapses a doubled set of recognizers into one pair that keeps the first pair's commands. The
 * animation flags are read at each tap, so they can change at any time.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Shapes;

namespace EBike.Controls
{
    public class FrameButtonControl : Frame
    {
        /// <summary>
        /// Command and CommandParameter both default to null with TwoWay binding. The transition
        /// command executes Command once any shrink animation has finished.
        /// </summary>
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(propertyName: nameof(Command), returnType: typeof(ICommand), declaringType: typeof(FrameButtonControl), defaultValue: default(ICommand), defaultBindingMode: BindingMode.TwoWay);

        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(propertyName: nameof(CommandParameter), returnType: typeof(object), declaringType: typeof(FrameButtonControl), defaultValue: default(object), defaultBindingMode: BindingMode.TwoWay);
        /// <summary>
        /// Setting TapisNull to true clears all gesture recognizers through
        /// UpdateGestureRecognizers. Setting it back to false does not add them again.
        /// </summary>
        public static BindableProperty TapisNullProperty = BindableProperty.Create(propertyName: "TapisNull", returnType: typeof(bool), declaringType: typeof(FrameButtonControl), defaultValue: false, defaultBindingMode: BindingMode.TwoWay, propertyChanged: UpdateGestureRecognizers);
        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        public object CommandParameter
        {
            get { return GetValue(CommandParameterProperty); }
            set { SetValue(CommandParameterProperty, value); }
        }

        public FrameButtonControl()
        {
            // Both recognizers read TransitionCommand, whose getter builds a new Command on each
            // access. Tap and swipe therefore hold separate but identical command instances.
            GestureRecognizers.Add(new TapGestureRecognizer { Command = TransitionCommand });
            // With a threshold of 1, a swipe of even one unit in any of the four directions
            // counts, so a drag across the frame triggers the same action as a tap.
            GestureRecognizers.Add(new SwipeGestureRecognizer { Direction = SwipeDirection.Down|SwipeDirection.Left|SwipeDirection.Right|SwipeDirection.Up, Command = TransitionCommand, Threshold = 1 });
        }
        public bool TapisNull
        {
            get { return (bool)GetValue(TapisNullProperty); }
            set { SetValue(TapisNullProperty, value); }
        }

        public static BindableProperty IsRotateAnimationProperty = BindableProperty.Create(propertyName: "IsRotateAnimation", returnType: typeof(bool), declaringType: typeof(FrameButtonControl), defaultValue: false, defaultBindingMode: BindingMode.TwoWay);

        public bool IsRotateAnimation
        {
            get { return (bool)GetValue(IsRotateAnimationProperty); }
            set { SetValue(IsRotateAnimationProperty, value); }
        }

        public static BindableProperty IsScaleAnimationProperty = BindableProperty.Create(propertyName: "IsScaleAnimation", returnType: typeof(bool), declaringType: typeof(FrameButtonControl), defaultValue: false, defaultBindingMode: BindingMode.TwoWay);

        public bool IsScaleAnimation
        {
            get { return (bool)GetValue(IsScaleAnimationProperty); }
            set { SetValue(IsScaleAnimationProperty, value); }
        }
        /// <summary>
        /// Only a change to true does anything, and it removes every recognizer, including any
        /// added after the constructor.
        /// </summary>
        private static void UpdateGestureRecognizers(BindableObject bindable, object oldvalue, object newvalue)
        {
            if ((bool)newvalue)
                (bindable as FrameButtonControl).GestureRecognizers.Clear();
        }

        public static BindableProperty MergeTabProperty = BindableProperty.Create(propertyName: "MergeTab", returnType: typeof(bool), declaringType: typeof(FrameButtonControl), defaultValue: false, defaultBindingMode: BindingMode.TwoWay, propertyChanged: MergeGestureRecognizers);

        public bool MergeTab
        {
            get { return (bool)GetValue(MergeTabProperty); }
            set { SetValue(MergeTabProperty, value); }
        }
        /// <summary>
        /// Acts only on a change to true and only when exactly four recognizers exist, such as when
        /// a second tap and swipe pair follows the constructor's pair at indices 0 and 1. The
        /// constructor pair's commands are copied onto the later tap at index 2 and the swipe at
        /// index 3. Index 0 is then removed twice, which drops both constructor recognizers because
        /// the list shifts down after the first removal.
        /// </summary>
        private static void MergeGestureRecognizers(BindableObject bindable, object oldvalue, object newvalue)
        {
            if ((bool)newvalue)
            {
                var _p = (bindable as FrameButtonControl);
                if (_p.GestureRecognizers.Count == 4)
                {
                    (_p.GestureRecognizers[2] as TapGestureRecognizer).Command = (_p.GestureRecognizers[0] as TapGestureRecognizer).Command;
                    (_p.GestureRecognizers[3] as SwipeGestureRecognizer).Command = (_p.GestureRecognizers[1] as SwipeGestureRecognizer).Command;
                    _p.GestureRecognizers.RemoveAt(0);
                    _p.GestureRecognizers.RemoveAt(0);
                }
              
            }
        }
        /// <summary>
        /// Runs on each tap or swipe. The scale is captured first so the frame can return to it:
        /// with Scale 1 it goes to 0.75 over 10 ms, then back to 1 after a 50 ms pause. When
        /// TapisNull is true the animations are skipped, but Command still executes.
        /// </summary>
        ICommand TransitionCommand
        {
            get
            {
                return new Command(async () =>
                {


                    var _currentscale = this.Scale;
                    if (!TapisNull)
                    {
                        if (IsRotateAnimation)
                        {
                            var t = this.Content;

                            // Only a Content whose exact type is Grid is searched. Its first child
                            // decides whether icons are looked for inside that StackLayout or
                            // among the Grid's own children.
                            if (t.GetType() == typeof(Grid))
                            {
                                var g = ((Grid)t).Children;
                                if (g[0].GetType() == typeof(StackLayout))
                                {
                                    var _stackLayout = ((StackLayout)g[0]).Children;
                                    foreach (View _v in _stackLayout)
                                    {
                                        // Labels whose font family contains "Awesome" and Path
                                        // shapes are reset to 0 and spun a full turn in 250 ms.
                                        // The rotation is not awaited, so it runs alongside the
                                        // scale animation and the command.
                                        if (_v is Label && ((Label)_v).FontFamily?.Contains("Awesome") == true)
                                        {
                                            var _temp_v = (Label)_v;
                                            _temp_v.Rotation = 0;

                                            _temp_v.RotateTo(360, 250, Easing.SinInOut);
                                        }
                                        if (_v is Path)
                                        {
                                            var _temp_v = (Path)_v;
                                            _temp_v.Rotation = 0;

                                            _temp_v.RotateTo(360, 250, Easing.SinInOut);
                                        }
                                    }
                                }
                                else
                                {
                                    foreach (View _v in g)
                                    {
                                        if (_v is Label && ((Label)_v).FontFamily?.Contains("Awesome") == true)
                                        {
                                            var _temp_v = (Label)_v;
                                            _temp_v.Rotation = 0;

                                            _temp_v.RotateTo(360, 250, Easing.SinInOut);
                                        }
                                        if (_v is Path)
                                        {
                                            var _temp_v = (Path)_v;
                                            _temp_v.Rotation = 0;
                                            _temp_v.RotateTo(360, 250, Easing.SinInOut);
                                        }
                                    }
                                }

                            }

                        }

                        if (IsScaleAnimation)
                            await this.ScaleTo(_currentscale - 0.25, 10, Easing.BounceIn);
                    }

                    if (Command != null)
                        Command.Execute(CommandParameter);

                    if (!TapisNull && IsScaleAnimation)
                    {
                        await Task.Delay(50);
                        await this.ScaleTo(_currentscale, 10, Easing.BounceOut);
                    }
                });
            }
        }


}

}
