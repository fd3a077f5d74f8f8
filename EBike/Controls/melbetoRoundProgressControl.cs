/*
 * A round progress indicator built from five images stacked in one Grid: lit and unlit left and
 * right halves, with a frame image added last. Progress is clamped to 0..1 and turned into a
 * rotation of 270 degrees times the progress. That rotation goes to the left unlit half up to 0.5
 * and to the right unlit half above 0.5.
 */
using Xamarin.Forms;

namespace EBike.Controls
{
    public class melbetoRoundProgressControl : Grid
    {
        public static BindableProperty ProgressProperty = BindableProperty.Create("Progress", typeof(double), typeof(melbetoRoundProgressControl), 0d, BindingMode.TwoWay, null, ProgressChanged);

        private Image progress_left;
        private Image progress_right;
        private Image background;
        private Image background_left;
        private Image background_right;
        
        public melbetoRoundProgressControl()
        {
            progress_right = CreateImage("progress_right_on");
            background_right = CreateImage("progress_right_off");
            progress_left = CreateImage("progress_left_on");
            background_left = CreateImage("progress_left_off");
            background = CreateImage("progress_frame");
            background_right.Rotation = 0;
            progress_left.Rotation = 0;
            background_left.Rotation = 0;
            progress_right.Rotation = 0;
            // Passing an old value of 1 and a new value of 0 runs the reset branch once. This is
            // needed because the bindable default is also 0, so ProgressChanged never fires for
            // it.
            HandleProgressChanged(1, 0);
        }

        private Image CreateImage(string imageName)
        {
            var _res = new Image();
            // Images are embedded resources named EBike.<name>.png. Each is added to Children in
            // creation order, so the frame image is drawn last.
            _res.Source = ImageSource.FromResource($"EBike.{imageName}.png");
            Children.Add(_res);
            return _res;
        }

        private static void ProgressChanged(BindableObject bindable, object oldValue, object newValue)
        {

            (bindable as melbetoRoundProgressControl).HandleProgressChanged(Clamp((double)oldValue, 0, 1), Clamp((double)newValue, 0, 1));
        }
        static double Clamp(double value, double min, double max)
        {
            if (value > max)
                return max;
            else if (value < min)
                return min;
            return value;
        }

        private void HandleProgressChanged(double oldValue, double p)
        {
            if (p > 0.5)
            {

                // Crossing into the upper half hides the left unlit image and resets the lit
                // halves. For example, p 0.75 puts 202.5 + 225 = 427.5 degrees on the right unlit
                // image.
                if (oldValue <= 0.5)
                {
                    background_left.IsVisible = false;
                    this.progress_right.Rotation = 0;
                    this.progress_left.Rotation = 0;
                }
                var _progress = 270 * (p);

                background_right.Rotation = _progress + 225;

            }
            else
            {

                // Coming from 0.5 or above restores visibility and zero rotation on all four
                // halves. For example, p 0.25 then rotates the left unlit image to 67.5 degrees.
                if (oldValue >= 0.5)
                {
                    background_left.IsVisible = true;
                    background_right.IsVisible = true;
                    progress_left.IsVisible = true;
                    progress_right.IsVisible = true;
                    this.progress_left.Rotation = 0;
                    this.progress_right.Rotation = 0;
                    this.background_right.Rotation = 0;
                }
                var _progress = 270 * (p);

                background_left.Rotation = _progress;

            }
        }

        public double Progress
        {
            get
            {
                return (double)GetValue(ProgressProperty);
            }
            set
            {
                SetValue(ProgressProperty, value);
            }
        }
    }
}
