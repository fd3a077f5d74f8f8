/*
 * A Slider with a StopedDraging event and its own ValueChanged event, each raised only when
 * OnStopedDrag or OnValueChanged is called. It also adds a float Coeff property that defaults to
 * 0.254 with TwoWay binding.
 */
using System;
using Xamarin.Forms;

namespace EBike.Controls
{
    public class melbetoSlider : Slider
    {
        public event EventHandler StopedDraging;

        /// <summary>
        /// For code holding a melbetoSlider reference, this declaration hides Slider's built-in
        /// ValueChanged event of the same name.
        /// </summary>
        public event EventHandler ValueChanged;

        public static readonly BindableProperty CoeffProperty = BindableProperty.Create(propertyName: "Coeff", returnType: typeof(float), declaringType: typeof(melbetoSlider), defaultValue: (float)0.254, defaultBindingMode: BindingMode.TwoWay);

        public void OnStopedDrag()
        {
            StopedDraging?.Invoke(this, EventArgs.Empty);
        }

        public void OnValueChanged()
        {
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }

        public float Coeff
        {
            get { return (float)GetValue(CoeffProperty); }
            set { SetValue(CoeffProperty, value); }
        }

    }
}
