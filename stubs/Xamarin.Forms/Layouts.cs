// Stand-in for Xamarin.Forms (part 9: layouts: Grid, StackLayout, ScrollView, ContentView, Frame).
// Nothing is measured or arranged here; layouts hold their children in order and pass the context down.
// Written from the app's calls, not from Xamarin's code.
using System;
using System.Collections.Generic;

namespace Xamarin.Forms
{
    public abstract class Layout : View
    {
        public static readonly BindableProperty PaddingProperty = new Func<BindableProperty>(() =>
        {
            var p = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(Layout), default(Thickness));
            p.DefaultValueCreator = b => b is Frame ? new Thickness(20) : default(Thickness);
            return p;
        })();
        public static readonly BindableProperty IsClippedToBoundsProperty = BindableProperty.Create(nameof(IsClippedToBounds), typeof(bool), typeof(Layout), false);

        public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }
        public bool IsClippedToBounds { get => (bool)GetValue(IsClippedToBoundsProperty); set => SetValue(IsClippedToBoundsProperty, value); }
    }

    [ContentProperty("Children")]
    public abstract class Layout<T> : Layout where T : View
    {
        internal readonly ElementCollection<T> ChildList;

        protected Layout() { ChildList = CreateChildren(); }

        internal virtual ElementCollection<T> CreateChildren() => ElementCollection<T>.Parenting(this);

        // Children is declared by each concrete layout (StackLayout: IList<View>, Grid: IGridList<View>), so that
        // reflection finds exactly one "Children" property on each.

        protected override IEnumerable<Element> GetLogicalChildren() => ChildList.Snapshot();
    }

    public class StackLayout : Layout<View>
    {
        public IList<View> Children => ChildList;

        public static readonly BindableProperty OrientationProperty = BindableProperty.Create(nameof(Orientation), typeof(StackOrientation), typeof(StackLayout), StackOrientation.Vertical);
        public static readonly BindableProperty SpacingProperty = BindableProperty.Create(nameof(Spacing), typeof(double), typeof(StackLayout), 6d);

        public StackOrientation Orientation { get => (StackOrientation)GetValue(OrientationProperty); set => SetValue(OrientationProperty, value); }
        public double Spacing { get => (double)GetValue(SpacingProperty); set => SetValue(SpacingProperty, value); }
    }

    /// <summary>
    /// In this stub RowDefinition, like ColumnDefinition below, is a plain class with an
    /// auto-property, unlike Xamarin.Forms, where it is a BindableObject whose Height is a bindable
    /// property that can take a binding.
    /// </summary>
    public sealed class RowDefinition
    {
        public GridLength Height { get; set; } = GridLength.Star;
    }

    public sealed class ColumnDefinition
    {
        public GridLength Width { get; set; } = GridLength.Star;
    }

    public sealed class RowDefinitionCollection : List<RowDefinition> { }
    public sealed class ColumnDefinitionCollection : List<ColumnDefinition> { }

    public class Grid : Layout<View>
    {
        public interface IGridList<T> : IList<T> where T : View
        {
            void Add(View view, int left, int top);
            void Add(View view, int left, int right, int top, int bottom);
        }

        sealed class GridChildren : ElementCollection<View>, IGridList<View>
        {
            public GridChildren(Grid owner) : base(v => v.Parent = owner, v => { if (ReferenceEquals(v.Parent, owner)) v.Parent = null; }) { }

            public void Add(View view, int left, int top) => Add(view, left, left + 1, top, top + 1);

            public void Add(View view, int left, int right, int top, int bottom)
            {
                if (view == null) throw new ArgumentNullException(nameof(view));
                // Every range fault is reported here under the parameter name left, whereas
                // Xamarin.Forms names the argument at fault: left, top, right or bottom.
                if (left < 0 || top < 0 || left >= right || top >= bottom) throw new ArgumentOutOfRangeException(nameof(left));
                SetColumn(view, left);
                SetColumnSpan(view, right - left);
                SetRow(view, top);
                SetRowSpan(view, bottom - top);
                Add(view);
            }
        }

        public static readonly BindableProperty RowProperty = BindableProperty.CreateAttached("Row", typeof(int), typeof(Grid), 0);
        public static readonly BindableProperty ColumnProperty = BindableProperty.CreateAttached("Column", typeof(int), typeof(Grid), 0);
        public static readonly BindableProperty RowSpanProperty = BindableProperty.CreateAttached("RowSpan", typeof(int), typeof(Grid), 1);
        public static readonly BindableProperty ColumnSpanProperty = BindableProperty.CreateAttached("ColumnSpan", typeof(int), typeof(Grid), 1);
        public static readonly BindableProperty RowSpacingProperty = BindableProperty.Create(nameof(RowSpacing), typeof(double), typeof(Grid), 6d);
        public static readonly BindableProperty ColumnSpacingProperty = BindableProperty.Create(nameof(ColumnSpacing), typeof(double), typeof(Grid), 6d);

        public static int GetRow(BindableObject bindable) => (int)bindable.GetValue(RowProperty);
        public static void SetRow(BindableObject bindable, int value) => bindable.SetValue(RowProperty, value);
        public static int GetColumn(BindableObject bindable) => (int)bindable.GetValue(ColumnProperty);
        public static void SetColumn(BindableObject bindable, int value) => bindable.SetValue(ColumnProperty, value);
        public static int GetRowSpan(BindableObject bindable) => (int)bindable.GetValue(RowSpanProperty);
        public static void SetRowSpan(BindableObject bindable, int value) => bindable.SetValue(RowSpanProperty, value);
        public static int GetColumnSpan(BindableObject bindable) => (int)bindable.GetValue(ColumnSpanProperty);
        public static void SetColumnSpan(BindableObject bindable, int value) => bindable.SetValue(ColumnSpanProperty, value);

        internal override ElementCollection<View> CreateChildren() => new GridChildren(this);

        public IGridList<View> Children => (GridChildren)ChildList;

        public RowDefinitionCollection RowDefinitions { get; set; } = new RowDefinitionCollection();
        public ColumnDefinitionCollection ColumnDefinitions { get; set; } = new ColumnDefinitionCollection();
        public double RowSpacing { get => (double)GetValue(RowSpacingProperty); set => SetValue(RowSpacingProperty, value); }
        public double ColumnSpacing { get => (double)GetValue(ColumnSpacingProperty); set => SetValue(ColumnSpacingProperty, value); }
    }

    [ContentProperty(nameof(Content))]
    public class ContentView : Layout
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(ContentView), null,
            propertyChanged: (b, o, n) => ContentPage.Reparent((Element)b, o as Element, n as Element));

        public View Content { get => (View)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }

        protected override IEnumerable<Element> GetLogicalChildren() { if (Content != null) yield return Content; }
    }

    public class Frame : ContentView
    {
        public static readonly BindableProperty CornerRadiusProperty = BindableProperty.Create(nameof(CornerRadius), typeof(float), typeof(Frame), -1f);
        public static readonly BindableProperty HasShadowProperty = BindableProperty.Create(nameof(HasShadow), typeof(bool), typeof(Frame), true);
        public static readonly BindableProperty BorderColorProperty = BindableProperty.Create(nameof(BorderColor), typeof(Color), typeof(Frame), Color.Default);

        public float CornerRadius { get => (float)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
        public bool HasShadow { get => (bool)GetValue(HasShadowProperty); set => SetValue(HasShadowProperty, value); }
        public Color BorderColor { get => (Color)GetValue(BorderColorProperty); set => SetValue(BorderColorProperty, value); }
    }

    [ContentProperty(nameof(Content))]
    public class ScrollView : Layout
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(ScrollView), null,
            propertyChanged: (b, o, n) => ContentPage.Reparent((Element)b, o as Element, n as Element));

        public View Content { get => (View)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }

        protected override IEnumerable<Element> GetLogicalChildren() { if (Content != null) yield return Content; }
    }
}
