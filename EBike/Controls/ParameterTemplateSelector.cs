/*
 * Picks DeviceItemTemplateM3 for a ServiceJson item whose Units contains "m³/h" anywhere in its
 * text, and DeviceItemTemplate for every other item.
 */
using EBike.Model;
using Xamarin.Forms;

namespace EBike.Controls
{
    class ParameterTemplateSelector : DataTemplateSelector
    {
        public DataTemplate DeviceItemTemplate { get; set; }
        public DataTemplate DeviceItemTemplateM3 { get; set; }
        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            if ((item as ServiceJson).Units.Contains("m³/h"))
                return DeviceItemTemplateM3;
            else
                return DeviceItemTemplate;
        }
    }
}
