// Stand-in for CarouselView.FormsPlugin's CarouselViewControl (namespace CarouselView.FormsPlugin.Abstractions).
// Pages come from ItemsSource: a View is shown as it is, a DataTemplate is instantiated once (CreateContent) and kept,
// any other item is shown through ItemTemplate with the item as BindingContext. Only the page at Position is a
// logical child (so the text screen shows one tab); pages are parented to the carousel and so inherit its
// BindingContext. There is no touch input here: swiping is setting Position, which raises PositionSelected.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Xamarin.Forms;

namespace CarouselView.FormsPlugin.Abstractions
{
    public enum CarouselViewOrientation { Horizontal, Vertical }

    public class PositionSelectedEventArgs : EventArgs
    {
        public int NewValue { get; set; }
    }

    public class CarouselViewControl : View
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable),
            typeof(CarouselViewControl), null, propertyChanged: (b, o, n) => ((CarouselViewControl)b).OnItemsSourceChanged(o as IEnumerable, n as IEnumerable));
        public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate),
            typeof(CarouselViewControl), null, propertyChanged: (b, o, n) => ((CarouselViewControl)b).ResetPages());
        public static readonly BindableProperty PositionProperty = BindableProperty.Create(nameof(Position), typeof(int),
            typeof(CarouselViewControl), 0, BindingMode.TwoWay, propertyChanged: (b, o, n) => ((CarouselViewControl)b).OnPositionChanged((int)n));
        /// <summary>
        /// ShowIndicators, IsSwipeEnabled, InterPageSpacing and Orientation are only stored in this
        /// stub and change nothing shown. The plugin uses them to draw page indicators, allow
        /// swiping, space the pages and set the swipe direction.
        /// </summary>
        public static readonly BindableProperty ShowIndicatorsProperty = BindableProperty.Create(nameof(ShowIndicators), typeof(bool), typeof(CarouselViewControl), false);
        public static readonly BindableProperty IsSwipeEnabledProperty = BindableProperty.Create(nameof(IsSwipeEnabled), typeof(bool), typeof(CarouselViewControl), true);
        public static readonly BindableProperty InterPageSpacingProperty = BindableProperty.Create(nameof(InterPageSpacing), typeof(int), typeof(CarouselViewControl), 0);
        public static readonly BindableProperty OrientationProperty = BindableProperty.Create(nameof(Orientation), typeof(CarouselViewOrientation),
            typeof(CarouselViewControl), CarouselViewOrientation.Horizontal);

        readonly Dictionary<int, View> _pages = new Dictionary<int, View>();

        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public DataTemplate ItemTemplate { get => (DataTemplate)GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }
        public int Position { get => (int)GetValue(PositionProperty); set => SetValue(PositionProperty, value); }
        public bool ShowIndicators { get => (bool)GetValue(ShowIndicatorsProperty); set => SetValue(ShowIndicatorsProperty, value); }
        public bool IsSwipeEnabled { get => (bool)GetValue(IsSwipeEnabledProperty); set => SetValue(IsSwipeEnabledProperty, value); }
        public int InterPageSpacing { get => (int)GetValue(InterPageSpacingProperty); set => SetValue(InterPageSpacingProperty, value); }
        public CarouselViewOrientation Orientation { get => (CarouselViewOrientation)GetValue(OrientationProperty); set => SetValue(OrientationProperty, value); }

        public event EventHandler<PositionSelectedEventArgs> PositionSelected;

        // The page shown now (null when Position is outside the items).
        public View CurrentView => PageAt(Position);

        protected override IEnumerable<Element> GetLogicalChildren()
        {
            var page = CurrentView;
            if (page != null) yield return page;
        }

        void OnPositionChanged(int newValue)
        {
            PageAt(newValue);
            PositionSelected?.Invoke(this, new PositionSelectedEventArgs { NewValue = newValue });
        }

        void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            if (oldValue is INotifyCollectionChanged o) o.CollectionChanged -= OnCollectionChanged;
            if (newValue is INotifyCollectionChanged n) n.CollectionChanged += OnCollectionChanged;
            ResetPages();
        }

        void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => ResetPages();

        void ResetPages()
        {
            foreach (var page in _pages.Values)
                if (page != null && ReferenceEquals(page.Parent, this)) page.Parent = null;
            _pages.Clear();
            PageAt(Position);
        }

        View PageAt(int index)
        {
            if (_pages.TryGetValue(index, out var cached)) return cached;
            var items = ItemsSource?.Cast<object>().ToList();
            if (items == null || index < 0 || index >= items.Count) return null;
            var page = Build(items[index]);
            _pages[index] = page;
            if (page != null) page.Parent = this;
            return page;
        }

        View Build(object item)
        {
            switch (item)
            {
                case View view:
                    return view;
                case DataTemplate template:
                    return Content(template is DataTemplateSelector sel ? sel.SelectTemplate(null, this) : template);
                default:
                {
                    var template = ItemTemplate is DataTemplateSelector s ? s.SelectTemplate(item, this) : ItemTemplate;
                    var view = template == null ? new Label { Text = item?.ToString() } : Content(template);
                    if (view != null) view.BindingContext = item;
                    return view;
                }
            }
        }

        static View Content(DataTemplate template)
        {
            var content = template?.CreateContent();
            return content as View ?? (content as ViewCell)?.View;
        }
    }
}
