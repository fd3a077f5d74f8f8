// Stand-in for Xamarin.Forms (part 12: ListView, cells, data templates). The list makes one cell per item from its
// template whenever the items change, and exposes them (TemplatedItems) so that a host can reach what is inside.
// Written from the app's calls, not from Xamarin's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Input;

namespace Xamarin.Forms
{
    public class DataTemplate
    {
        public DataTemplate() { }
        public DataTemplate(Func<object> loadTemplate) { LoadTemplate = loadTemplate ?? throw new ArgumentNullException(nameof(loadTemplate)); }
        public DataTemplate(Type type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            LoadTemplate = () => Activator.CreateInstance(type);
        }

        public Func<object> LoadTemplate { get; set; }

        public object CreateContent()
        {
            if (this is DataTemplateSelector) throw new InvalidOperationException("Cannot call CreateContent directly on a DataTemplateSelector");
            if (LoadTemplate == null) throw new InvalidOperationException("LoadTemplate should not be null");
            return LoadTemplate();
        }
    }

    public abstract class DataTemplateSelector : DataTemplate
    {
        public DataTemplate SelectTemplate(object item, BindableObject container)
        {
            var t = OnSelectTemplate(item, container);
            if (t is DataTemplateSelector) throw new NotSupportedException("DataTemplateSelector.OnSelectTemplate must not return another DataTemplateSelector");
            return t;
        }

        protected abstract DataTemplate OnSelectTemplate(object item, BindableObject container);
    }

    public class ItemTappedEventArgs : EventArgs
    {
        public ItemTappedEventArgs(object group, object item, int itemIndex = -1) { Group = group; Item = item; ItemIndex = itemIndex; }
        public object Group { get; }
        public object Item { get; }
        public int ItemIndex { get; }
    }

    public class SelectedItemChangedEventArgs : EventArgs
    {
        public SelectedItemChangedEventArgs(object selectedItem, int selectedItemIndex = -1) { SelectedItem = selectedItem; SelectedItemIndex = selectedItemIndex; }
        public object SelectedItem { get; }
        public int SelectedItemIndex { get; }
    }

    public abstract class Cell : Element
    {
        public event EventHandler Tapped;
        internal void OnTapped() => Tapped?.Invoke(this, EventArgs.Empty);
    }

    [ContentProperty(nameof(View))]
    public class ViewCell : Cell
    {
        View _view;
        public View View
        {
            get => _view;
            set
            {
                var old = _view;
                if (ReferenceEquals(old, value)) return;
                _view = value;
                ContentPage.Reparent(this, old, value);
                OnPropertyChanged();
            }
        }

        protected override IEnumerable<Element> GetLogicalChildren() { if (View != null) yield return View; }
    }

    public class TextCell : Cell
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(TextCell), null);
        public static readonly BindableProperty DetailProperty = BindableProperty.Create(nameof(Detail), typeof(string), typeof(TextCell), null);
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(TextCell), Color.Default);
        public static readonly BindableProperty DetailColorProperty = BindableProperty.Create(nameof(DetailColor), typeof(Color), typeof(TextCell), Color.Default);

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public string Detail { get => (string)GetValue(DetailProperty); set => SetValue(DetailProperty, value); }
        public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
        public Color DetailColor { get => (Color)GetValue(DetailColorProperty); set => SetValue(DetailColorProperty, value); }
    }

    public class ListView : View
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(ListView), null,
            propertyChanged: (b, o, n) => ((ListView)b).OnItemsSourceChanged(o as IEnumerable, n as IEnumerable));
        public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(ListView), null,
            propertyChanged: (b, o, n) => ((ListView)b).Rebuild(true));
        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(ListView), null, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((ListView)b).OnSelectedItemChanged(n));
        public static readonly BindableProperty HasUnevenRowsProperty = BindableProperty.Create(nameof(HasUnevenRows), typeof(bool), typeof(ListView), false);
        public static readonly BindableProperty RowHeightProperty = BindableProperty.Create(nameof(RowHeight), typeof(int), typeof(ListView), -1);
        public static readonly BindableProperty SeparatorColorProperty = BindableProperty.Create(nameof(SeparatorColor), typeof(Color), typeof(ListView), Color.Default);
        public static readonly BindableProperty IsPullToRefreshEnabledProperty = BindableProperty.Create(nameof(IsPullToRefreshEnabled), typeof(bool), typeof(ListView), false);
        public static readonly BindableProperty RefreshCommandProperty = BindableProperty.Create(nameof(RefreshCommand), typeof(ICommand), typeof(ListView), null);
        public static readonly BindableProperty IsRefreshingProperty = BindableProperty.Create(nameof(IsRefreshing), typeof(bool), typeof(ListView), false, BindingMode.TwoWay);

        readonly object _gate = new object(), _rebuildGate = new object();
        List<KeyValuePair<object, Cell>> _rows = new List<KeyValuePair<object, Cell>>();
        INotifyCollectionChanged _observed;

        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public DataTemplate ItemTemplate { get => (DataTemplate)GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }
        public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
        public bool HasUnevenRows { get => (bool)GetValue(HasUnevenRowsProperty); set => SetValue(HasUnevenRowsProperty, value); }
        public int RowHeight { get => (int)GetValue(RowHeightProperty); set => SetValue(RowHeightProperty, value); }
        public Color SeparatorColor { get => (Color)GetValue(SeparatorColorProperty); set => SetValue(SeparatorColorProperty, value); }
        public bool IsPullToRefreshEnabled { get => (bool)GetValue(IsPullToRefreshEnabledProperty); set => SetValue(IsPullToRefreshEnabledProperty, value); }
        public ICommand RefreshCommand { get => (ICommand)GetValue(RefreshCommandProperty); set => SetValue(RefreshCommandProperty, value); }
        public bool IsRefreshing { get => (bool)GetValue(IsRefreshingProperty); set => SetValue(IsRefreshingProperty, value); }

        public event EventHandler<ItemTappedEventArgs> ItemTapped;
        public event EventHandler<SelectedItemChangedEventArgs> ItemSelected;
        public event EventHandler Refreshing;

        // One cell per item, in order.
        public IReadOnlyList<Cell> TemplatedItems { get { lock (_gate) return _rows.Select(r => r.Value).ToList().AsReadOnly(); } }

        protected override IEnumerable<Element> GetLogicalChildren() => TemplatedItems;

        void OnItemsSourceChanged(IEnumerable oldSource, IEnumerable newSource)
        {
            lock (_gate)
            {
                if (_observed != null) _observed.CollectionChanged -= OnCollectionChanged;
                _observed = newSource as INotifyCollectionChanged;
                if (_observed != null) _observed.CollectionChanged += OnCollectionChanged;
            }
            Rebuild(false);
        }

        void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => Rebuild(false);

        static List<object> Snapshot(IEnumerable source)
        {
            if (source == null) return new List<object>();
            for (int attempt = 0; ; attempt++)
            {
                try { return source.Cast<object>().ToList(); }
                catch (InvalidOperationException) when (attempt < 10) { }   // changed meanwhile on another thread
            }
        }

        // Cells of items still present are kept (so a host's references stay valid); new items get new cells.
        // Rebuilds run one at a time; readers of TemplatedItems only wait for the final swap.
        void Rebuild(bool templateChanged)
        {
            lock (_rebuildGate)
            {
                var items = Snapshot(ItemsSource);
                List<KeyValuePair<object, Cell>> current;
                lock (_gate) current = new List<KeyValuePair<object, Cell>>(_rows);
                var old = templateChanged ? new List<KeyValuePair<object, Cell>>() : current;
                var removed = templateChanged ? current.Select(r => r.Value).ToList() : new List<Cell>();
                var rows = new List<KeyValuePair<object, Cell>>();
                var created = new List<KeyValuePair<object, Cell>>();
                foreach (var item in items)
                {
                    int i = old.FindIndex(r => Equals(r.Key, item));
                    if (i >= 0) { rows.Add(old[i]); old.RemoveAt(i); continue; }
                    var row = new KeyValuePair<object, Cell>(item, CreateCell(item));
                    rows.Add(row);
                    created.Add(row);
                }
                removed.AddRange(old.Select(r => r.Value));
                foreach (var r in created) r.Value.BindingContext = r.Key;
                lock (_gate) _rows = rows;
                foreach (var c in removed) if (ReferenceEquals(c.Parent, this)) c.Parent = null;
                foreach (var r in created) r.Value.Parent = this;
            }
            OnPropertyChanged(nameof(TemplatedItems));
        }

        Cell CreateCell(object item)
        {
            var template = ItemTemplate;
            if (template is DataTemplateSelector selector) template = selector.SelectTemplate(item, this);
            if (template == null) return new TextCell { Text = item?.ToString() };
            var content = template.CreateContent();
            if (content is Cell cell) return cell;
            // This stub wraps a template's bare View in a ViewCell, whereas Xamarin.Forms casts
            // the template content to Cell and so fails on a View.
            if (content is View view) return new ViewCell { View = view };
            throw new InvalidOperationException("The ItemTemplate of a ListView must make a Cell");
        }

        void OnSelectedItemChanged(object item)
        {
            int index;
            lock (_gate) index = _rows.FindIndex(r => Equals(r.Key, item));
            ItemSelected?.Invoke(this, new SelectedItemChangedEventArgs(item, index));
        }

        // Host side: the user taps row 'index'. The selection is set first (a TwoWay binding writes it to the
        // source), then the cell's Tapped and ItemTapped are raised.
        public void NotifyRowTapped(int index) => UiThread.Run(() =>
        {
            KeyValuePair<object, Cell> row;
            lock (_gate)
            {
                if (index < 0 || index >= _rows.Count) throw new ArgumentOutOfRangeException(nameof(index));
                row = _rows[index];
            }
            SetValueKeepingBindings(SelectedItemProperty, row.Key);
            row.Value.OnTapped();
            ItemTapped?.Invoke(this, new ItemTappedEventArgs(null, row.Key, index));
        });

        // Host side: the user pulls the list down to refresh it.
        public void SendRefreshing() => UiThread.Run(() =>
        {
            if (!IsPullToRefreshEnabled) return;
            SetValueKeepingBindings(IsRefreshingProperty, true);
            var cmd = RefreshCommand;
            if (cmd != null && cmd.CanExecute(null)) cmd.Execute(null);
            Refreshing?.Invoke(this, EventArgs.Empty);
        });

        public void EndRefresh() => IsRefreshing = false;
    }
}
