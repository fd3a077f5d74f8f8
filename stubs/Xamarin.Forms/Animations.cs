// Stand-in for Xamarin.Forms (part 7: animations and easings). There is no screen to animate on: an animation
// sets its end value at once and returns a completed task (false = not cancelled).
// Written from the app's calls, not from Xamarin's code.
using System;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    /// <summary>
    /// Every animation ignores its length and easing arguments and writes the end value straight
    /// onto the element's property.
    /// </summary>
    public static class ViewExtensions
    {
        static Task<bool> Done() => Task.FromResult(false);

        public static Task<bool> ScaleTo(this VisualElement view, double scale, uint length = 250, Easing easing = null) { view.Scale = scale; return Done(); }
        public static Task<bool> ScaleXTo(this VisualElement view, double scale, uint length = 250, Easing easing = null) { view.ScaleX = scale; return Done(); }
        public static Task<bool> ScaleYTo(this VisualElement view, double scale, uint length = 250, Easing easing = null) { view.ScaleY = scale; return Done(); }
        public static Task<bool> RotateTo(this VisualElement view, double rotation, uint length = 250, Easing easing = null) { view.Rotation = rotation; return Done(); }
        public static Task<bool> FadeTo(this VisualElement view, double opacity, uint length = 250, Easing easing = null) { view.Opacity = opacity; return Done(); }

        public static Task<bool> TranslateTo(this VisualElement view, double x, double y, uint length = 250, Easing easing = null)
        {
            view.TranslationX = x;
            view.TranslationY = y;
            return Done();
        }

        /// <summary>
        /// Xamarin's LayoutTo animates the element's bounds through Layout; this stub moves it with
        /// TranslationX and TranslationY instead and copies a non-negative width or height into
        /// WidthRequest or HeightRequest.
        /// </summary>
        public static Task<bool> LayoutTo(this VisualElement view, Rectangle bounds, uint length = 250, Easing easing = null)
        {
            view.TranslationX = bounds.X;
            view.TranslationY = bounds.Y;
            if (bounds.Width >= 0) view.WidthRequest = bounds.Width;
            if (bounds.Height >= 0) view.HeightRequest = bounds.Height;
            return Done();
        }
    }

    public class Easing
    {
        readonly Func<double, double> _f;
        public Easing(Func<double, double> easingFunc) { _f = easingFunc ?? throw new ArgumentNullException(nameof(easingFunc)); }
        public double Ease(double v) => _f(v);

        public static readonly Easing Linear = new Easing(x => x);
        public static readonly Easing SinIn = new Easing(x => 1 - Math.Cos(x * Math.PI / 2));
        public static readonly Easing SinOut = new Easing(x => Math.Sin(x * Math.PI / 2));
        public static readonly Easing SinInOut = new Easing(x => -Math.Cos(Math.PI * x) / 2 + 0.5);
        public static readonly Easing CubicIn = new Easing(x => x * x * x);
        public static readonly Easing CubicOut = new Easing(x => Math.Pow(x - 1, 3) + 1);
        public static readonly Easing CubicInOut = new Easing(x => x < 0.5 ? 4 * x * x * x : Math.Pow(2 * x - 2, 3) / 2 + 1);
        public static readonly Easing BounceOut = new Easing(Bounce);
        public static readonly Easing BounceIn = new Easing(x => 1 - Bounce(1 - x));

        static double Bounce(double x)
        {
            const double n = 7.5625, d = 2.75;
            if (x < 1 / d) return n * x * x;
            if (x < 2 / d) { x -= 1.5 / d; return n * x * x + 0.75; }
            if (x < 2.5 / d) { x -= 2.25 / d; return n * x * x + 0.9375; }
            x -= 2.625 / d;
            return n * x * x + 0.984375;
        }

        public static implicit operator Easing(Func<double, double> func) => new Easing(func);
    }
}
