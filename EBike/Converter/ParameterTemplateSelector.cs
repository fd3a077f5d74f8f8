/*
 * Chooses one of five DataTemplates for a ServiceJson item based on its TypeControl value, so one
 * list can render items of different control kinds.
 */
using System;
using EBike.Model;
using Xamarin.Forms;

namespace EBike.Converter
{
    class ParameterTemplateSelector : DataTemplateSelector
    {

        public DataTemplate NumBox
        {
            get;
            set;
        }
        public DataTemplate NumIntBox
        {
            get;
            set;
        }
        
        public DataTemplate TextNumBox
        {
            get;
            set;
        }

        public DataTemplate TextBox
        {
            get;
            set;
        }
        
        public DataTemplate ComboBox
        {
            get;
            set;
        }

        /// <summary>
        /// Each TypeControl value checked here maps to the template property of the same name. Any
        /// other value falls back to NumBox, and a template property left unset returns null.
        /// </summary>
        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            var p = (item as ServiceJson);
            if (p.TypeControl == TypeControl.NumBox)
                return NumBox;
            if (p.TypeControl == TypeControl.TextNumBox)
                return TextNumBox;
            if (p.TypeControl == TypeControl.TextBox)
                return TextBox;
            if (p.TypeControl == TypeControl.ComboBox)
                return ComboBox;
            if (p.TypeControl == TypeControl.NumIntBox)
                return NumIntBox;
            return NumBox;
        }
    }
}
