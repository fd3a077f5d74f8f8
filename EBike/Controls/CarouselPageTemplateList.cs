/*
 * A named, non-generic list of DataTemplate objects whose three constructors pass straight through
 * to List, so it can be used as a collection type in its own right.
 */
using System.Collections.Generic;
using Xamarin.Forms;

namespace EBike.Controls
{
    public class CarouselPageTemplateList : List<DataTemplate>
    {
        public CarouselPageTemplateList()
        {
        }

        public CarouselPageTemplateList(IEnumerable<DataTemplate> collection) : base(collection)
        {
        }

        public CarouselPageTemplateList(int capacity) : base(capacity)
        {
        }
    }
}
