// Stand-in for Xamarin.Forms (part 2: the element tree, resources, styles, name scopes, behaviors, effects).
// Written from the app's calls and the behaviour it relies on, not from Xamarin's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    public abstract class Element : BindableObject
    {
        readonly object _treeGate = new object();
        readonly List<Element> _attached = new List<Element>();   // every element whose Parent is this one
        Element _parent;

        public string StyleId { get; set; }

        public Element Parent
        {
            get { lock (_treeGate) return _parent; }
            set
            {
                Element old;
                lock (_treeGate)
                {
                    old = _parent;
                    if (ReferenceEquals(old, value)) return;
                    _parent = value;
                }
                old?.Detach(this);
                value?.Attach(this);
                OnParentSet();
                if (value != null) SetInheritedBindingContext(value.BindingContext);
                RefreshResources();
                OnPropertyChanged(nameof(Parent));
            }
        }

        void Attach(Element child) { lock (_treeGate) if (!_attached.Contains(child)) _attached.Add(child); }
        void Detach(Element child) { lock (_treeGate) _attached.Remove(child); }
        Element[] AttachedSnapshot() { lock (_treeGate) return _attached.ToArray(); }

        protected virtual void OnParentSet() { }

        // Host side: what a renderer calls to deliver a value the user gave (typed text, slider position, ...).
        // Runs on the main thread; bindings stay in place and TwoWay ones write the value back to their source.
        public void SetValueFromRenderer(BindableProperty property, object value) => UiThread.Run(() => SetValueKeepingBindings(property, value));

        // The children a user sees, in order. Containers override GetLogicalChildren().
        public IReadOnlyList<Element> LogicalChildren => GetLogicalChildren().Where(e => e != null).ToList().AsReadOnly();

        protected virtual IEnumerable<Element> GetLogicalChildren() => Enumerable.Empty<Element>();

        internal override void PropagateBindingContext(object context)
        {
            foreach (var child in AttachedSnapshot()) child.SetInheritedBindingContext(context);
        }

        /// <summary>
        /// This stub keeps climbing past name scopes that lack the name and returns null when no
        /// scope is found, whereas Xamarin.Forms searches only the nearest scope and throws if the
        /// element has none.
        /// </summary>
        public object FindByName(string name)
        {
            for (Element e = this; e != null; e = e.Parent)
            {
                var scope = NameScope.GetNameScope(e);
                if (scope == null) continue;
                var found = scope.FindByName(name);
                if (found != null) return found;
            }
            return null;
        }

        // ----- resources -----
        // The resources of the elements that have them (visual elements and the application)
        ResourceDictionary _resources;

        internal ResourceDictionary OwnResources => _resources;

        internal ResourceDictionary GetResources()
        {
            if (_resources == null) SetResources(new ResourceDictionary());
            return _resources;
        }

        internal void SetResources(ResourceDictionary value)
        {
            if (ReferenceEquals(_resources, value)) return;
            if (_resources != null) _resources.Changed -= RefreshResources;
            _resources = value;
            if (value != null) value.Changed += RefreshResources;
            RefreshResources();
        }

        internal bool TryFindResource(string key, out object value)
        {
            bool reachedApp = false;
            for (Element e = this; e != null; e = e.Parent)
            {
                var rd = e.OwnResources;
                if (rd != null && rd.TryGetValue(key, out value)) return true;
                if (e is Application) reachedApp = true;
            }
            var app = Application.Current;
            if (!reachedApp && app != null && app.Resources.TryGetValue(key, out value)) return true;
            value = null;
            return false;
        }

        public void SetDynamicResource(BindableProperty property, string key)
        {
            SetDynamicKey(property, key);
            ApplyDynamicResource(property, key);
        }

        void ApplyDynamicResource(BindableProperty property, string key)
        {
            if (!TryFindResource(key, out var value)) return;
            if (ValueConversion.TryConvert(value, property.ReturnType, out var converted))
                SetCore(property, converted, SetKind.Dynamic);
        }

        // Looks dynamic resources (and, for visual elements, the implicit style) up again, here and below.
        internal void RefreshResources()
        {
            ApplyResources();
            foreach (var child in AttachedSnapshot()) child.RefreshResources();
        }

        internal virtual void ApplyResources()
        {
            foreach (var kv in DynamicKeys()) ApplyDynamicResource(kv.Key, kv.Value);
        }
    }

    public class NavigableElement : Element
    {
        INavigation _navigation;
        public INavigation Navigation => _navigation ?? (_navigation = new NavigationProxy(this));
    }

    public class VisualElement : NavigableElement
    {
        public static readonly BindableProperty IsVisibleProperty = BindableProperty.Create(nameof(IsVisible), typeof(bool), typeof(VisualElement), true);
        /// <summary>
        /// Values outside 0 to 1 are stored as given, unlike Xamarin.Forms, which clamps Opacity
        /// into that range.
        /// </summary>
        public static readonly BindableProperty OpacityProperty = BindableProperty.Create(nameof(Opacity), typeof(double), typeof(VisualElement), 1d);
        public static readonly BindableProperty BackgroundColorProperty = BindableProperty.Create(nameof(BackgroundColor), typeof(Color), typeof(VisualElement), Color.Default);
        public static readonly BindableProperty BackgroundProperty = BindableProperty.Create(nameof(Background), typeof(Brush), typeof(VisualElement), null);
        public static readonly BindableProperty WidthRequestProperty = BindableProperty.Create(nameof(WidthRequest), typeof(double), typeof(VisualElement), -1d);
        public static readonly BindableProperty HeightRequestProperty = BindableProperty.Create(nameof(HeightRequest), typeof(double), typeof(VisualElement), -1d);
        /// <summary>
        /// Width and Height are ordinary bindable properties here, so SetValue on them succeeds
        /// from anywhere, whereas in Xamarin.Forms they are read-only and setting them from outside
        /// throws.
        /// </summary>
        public static readonly BindableProperty WidthProperty = BindableProperty.Create(nameof(Width), typeof(double), typeof(VisualElement), -1d);
        public static readonly BindableProperty HeightProperty = BindableProperty.Create(nameof(Height), typeof(double), typeof(VisualElement), -1d);
        public static readonly BindableProperty RotationProperty = BindableProperty.Create(nameof(Rotation), typeof(double), typeof(VisualElement), 0d);
        public static readonly BindableProperty ScaleProperty = BindableProperty.Create(nameof(Scale), typeof(double), typeof(VisualElement), 1d);
        public static readonly BindableProperty ScaleXProperty = BindableProperty.Create(nameof(ScaleX), typeof(double), typeof(VisualElement), 1d);
        public static readonly BindableProperty ScaleYProperty = BindableProperty.Create(nameof(ScaleY), typeof(double), typeof(VisualElement), 1d);
        public static readonly BindableProperty TranslationXProperty = BindableProperty.Create(nameof(TranslationX), typeof(double), typeof(VisualElement), 0d);
        public static readonly BindableProperty TranslationYProperty = BindableProperty.Create(nameof(TranslationY), typeof(double), typeof(VisualElement), 0d);
        public static readonly BindableProperty InputTransparentProperty = BindableProperty.Create(nameof(InputTransparent), typeof(bool), typeof(VisualElement), false);
        public static readonly BindableProperty IsEnabledProperty = BindableProperty.Create(nameof(IsEnabled), typeof(bool), typeof(VisualElement), true);
        public static readonly BindableProperty StyleProperty = BindableProperty.Create(nameof(Style), typeof(Style), typeof(VisualElement), null,
            propertyChanged: (b, o, n) => ((VisualElement)b).ApplyStyle((Style)n ?? ((VisualElement)b).FindImplicitStyle()));

        readonly object _styleGate = new object();
        Style _appliedStyle;
        IList<Behavior> _behaviors;

        public bool IsVisible { get => (bool)GetValue(IsVisibleProperty); set => SetValue(IsVisibleProperty, value); }
        public double Opacity { get => (double)GetValue(OpacityProperty); set => SetValue(OpacityProperty, value); }
        public Color BackgroundColor { get => (Color)GetValue(BackgroundColorProperty); set => SetValue(BackgroundColorProperty, value); }
        public Brush Background { get => (Brush)GetValue(BackgroundProperty); set => SetValue(BackgroundProperty, value); }
        public double WidthRequest { get => (double)GetValue(WidthRequestProperty); set => SetValue(WidthRequestProperty, value); }
        public double HeightRequest { get => (double)GetValue(HeightRequestProperty); set => SetValue(HeightRequestProperty, value); }
        public double Width { get => (double)GetValue(WidthProperty); private set => SetValue(WidthProperty, value); }
        public double Height { get => (double)GetValue(HeightProperty); private set => SetValue(HeightProperty, value); }
        public double Rotation { get => (double)GetValue(RotationProperty); set => SetValue(RotationProperty, value); }
        public double Scale { get => (double)GetValue(ScaleProperty); set => SetValue(ScaleProperty, value); }
        public double ScaleX { get => (double)GetValue(ScaleXProperty); set => SetValue(ScaleXProperty, value); }
        public double ScaleY { get => (double)GetValue(ScaleYProperty); set => SetValue(ScaleYProperty, value); }
        public double TranslationX { get => (double)GetValue(TranslationXProperty); set => SetValue(TranslationXProperty, value); }
        public double TranslationY { get => (double)GetValue(TranslationYProperty); set => SetValue(TranslationYProperty, value); }
        public bool InputTransparent { get => (bool)GetValue(InputTransparentProperty); set => SetValue(InputTransparentProperty, value); }
        public bool IsEnabled { get => (bool)GetValue(IsEnabledProperty); set => SetValue(IsEnabledProperty, value); }
        public Style Style { get => (Style)GetValue(StyleProperty); set => SetValue(StyleProperty, value); }

        public IList<Behavior> Behaviors => _behaviors ?? (_behaviors = new ElementCollection<Behavior>(b => b.AttachTo(this), b => b.DetachFrom(this)));

        public ResourceDictionary Resources { get => GetResources(); set => SetResources(value); }

        internal override void ApplyResources()
        {
            base.ApplyResources();
            var style = Style;
            ApplyStyle(style ?? FindImplicitStyle());
        }

        Style FindImplicitStyle()
        {
            var own = GetType();
            for (var t = own; t != null && typeof(VisualElement).IsAssignableFrom(t); t = t.BaseType)
                if (TryFindResource(t.FullName, out var v) && v is Style s && (t == own || s.ApplyToDerivedTypes))
                    return s;
            return null;
        }

        void ApplyStyle(Style style)
        {
            Style old;
            lock (_styleGate)
            {
                old = _appliedStyle;
                if (ReferenceEquals(old, style)) return;
                _appliedStyle = style;
            }
            var next = new Dictionary<BindableProperty, object>();
            if (style != null) foreach (var s in style.Chain()) if (s.Property != null) next[s.Property] = s.Value;
            if (old != null)
                foreach (var s in old.Chain())
                    if (s.Property != null && !next.ContainsKey(s.Property)) SetCore(s.Property, null, SetKind.ClearStyle);
            foreach (var kv in next) SetCore(kv.Key, kv.Value, SetKind.Style);
        }

        internal void AllocateSize(double width, double height)
        {
            Width = width;
            Height = height;
            OnSizeAllocated(width, height);
        }

        protected virtual void OnSizeAllocated(double width, double height) { }

        public SizeRequest Measure(double widthConstraint, double heightConstraint, MeasureFlags flags = MeasureFlags.None)
        {
            var r = OnMeasure(widthConstraint, heightConstraint);
            double w = WidthRequest >= 0 ? WidthRequest : r.Request.Width;
            double h = HeightRequest >= 0 ? HeightRequest : r.Request.Height;
            if ((flags & MeasureFlags.IncludeMargins) != 0 && this is View v)
            {
                w += v.Margin.HorizontalThickness;
                h += v.Margin.VerticalThickness;
            }
            return new SizeRequest(new Size(w, h), r.Minimum);
        }

        /// <summary>
        /// A fixed 40 by 40 size, reduced to any finite constraint, stands in for the native
        /// control's size, which Xamarin.Forms gets from the platform renderer.
        /// </summary>
        protected virtual SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            double w = double.IsInfinity(widthConstraint) ? 40 : Math.Min(40, widthConstraint);
            double h = double.IsInfinity(heightConstraint) ? 40 : Math.Min(40, heightConstraint);
            return new SizeRequest(new Size(w, h));
        }
    }

    public class View : VisualElement
    {
        public static readonly BindableProperty MarginProperty = BindableProperty.Create(nameof(Margin), typeof(Thickness), typeof(View), default(Thickness));
        public static readonly BindableProperty HorizontalOptionsProperty = BindableProperty.Create(nameof(HorizontalOptions), typeof(LayoutOptions), typeof(View), LayoutOptions.Fill);
        public static readonly BindableProperty VerticalOptionsProperty = BindableProperty.Create(nameof(VerticalOptions), typeof(LayoutOptions), typeof(View), LayoutOptions.Fill);

        IList<IGestureRecognizer> _gestures;
        IList<Effect> _effects;

        public Thickness Margin { get => (Thickness)GetValue(MarginProperty); set => SetValue(MarginProperty, value); }
        public LayoutOptions HorizontalOptions { get => (LayoutOptions)GetValue(HorizontalOptionsProperty); set => SetValue(HorizontalOptionsProperty, value); }
        public LayoutOptions VerticalOptions { get => (LayoutOptions)GetValue(VerticalOptionsProperty); set => SetValue(VerticalOptionsProperty, value); }

        public IList<IGestureRecognizer> GestureRecognizers => _gestures ?? (_gestures = ElementCollection<IGestureRecognizer>.Parenting(this));

        /// <summary>
        /// Adding an effect only records the element and sets IsAttached, and no platform effect is
        /// resolved from ResolveId the way Xamarin.Forms does for a RoutingEffect.
        /// </summary>
        public IList<Effect> Effects => _effects ?? (_effects = new ElementCollection<Effect>(
            e => { e.Element = this; e.IsAttached = true; }, e => { e.IsAttached = false; e.Element = null; }));
    }

    // A thread-safe ordered list that tells its owner about additions and removals (used to set Parent).
    internal class ElementCollection<T> : IList<T>, IReadOnlyList<T>
    {
        readonly List<T> _items = new List<T>();
        readonly object _gate = new object();
        readonly Action<T> _added, _removed;

        public ElementCollection(Action<T> added, Action<T> removed) { _added = added; _removed = removed; }

        public static ElementCollection<T> Parenting(Element owner) => new ElementCollection<T>(
            x => { if (x is Element e) e.Parent = owner; },
            x => { if (x is Element e && ReferenceEquals(e.Parent, owner)) e.Parent = null; });

        public T this[int index]
        {
            get { lock (_gate) return _items[index]; }
            set
            {
                T old;
                lock (_gate) { old = _items[index]; _items[index] = value; }
                _removed?.Invoke(old);
                _added?.Invoke(value);
            }
        }

        public int Count { get { lock (_gate) return _items.Count; } }
        public bool IsReadOnly => false;
        public void Add(T item) { lock (_gate) _items.Add(item); _added?.Invoke(item); }
        public void Insert(int index, T item) { lock (_gate) _items.Insert(index, item); _added?.Invoke(item); }
        public bool Remove(T item)
        {
            bool removed;
            lock (_gate) removed = _items.Remove(item);
            if (removed) _removed?.Invoke(item);
            return removed;
        }
        public void RemoveAt(int index)
        {
            T old;
            lock (_gate) { old = _items[index]; _items.RemoveAt(index); }
            _removed?.Invoke(old);
        }
        public void Clear()
        {
            T[] old;
            lock (_gate) { old = _items.ToArray(); _items.Clear(); }
            foreach (var x in old) _removed?.Invoke(x);
        }
        public bool Contains(T item) { lock (_gate) return _items.Contains(item); }
        public int IndexOf(T item) { lock (_gate) return _items.IndexOf(item); }
        public void CopyTo(T[] array, int arrayIndex) { lock (_gate) _items.CopyTo(array, arrayIndex); }
        public T[] Snapshot() { lock (_gate) return _items.ToArray(); }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Snapshot()).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ResourceDictionary : IDictionary<string, object>
    {
        readonly Dictionary<string, object> _items = new Dictionary<string, object>();
        readonly object _gate = new object();
        internal event Action Changed;

        public object this[string key]
        {
            get
            {
                lock (_gate)
                    if (_items.TryGetValue(key, out var v)) return v;
                throw new KeyNotFoundException($"The resource '{key}' is not present in the dictionary.");
            }
            set { lock (_gate) _items[key] = value; Changed?.Invoke(); }
        }

        public void Add(string key, object value) { lock (_gate) _items.Add(key, value); Changed?.Invoke(); }
        public void Add(Style implicitStyle) => Add(implicitStyle.TargetType.FullName, implicitStyle);
        public bool TryGetValue(string key, out object value) { lock (_gate) return _items.TryGetValue(key, out value); }
        public bool ContainsKey(string key) { lock (_gate) return _items.ContainsKey(key); }
        public bool Remove(string key) { bool r; lock (_gate) r = _items.Remove(key); if (r) Changed?.Invoke(); return r; }
        public void Clear() { lock (_gate) _items.Clear(); Changed?.Invoke(); }
        public int Count { get { lock (_gate) return _items.Count; } }
        public ICollection<string> Keys { get { lock (_gate) return _items.Keys.ToList(); } }
        public ICollection<object> Values { get { lock (_gate) return _items.Values.ToList(); } }
        bool ICollection<KeyValuePair<string, object>>.IsReadOnly => false;
        void ICollection<KeyValuePair<string, object>>.Add(KeyValuePair<string, object> item) => Add(item.Key, item.Value);
        bool ICollection<KeyValuePair<string, object>>.Contains(KeyValuePair<string, object> item) { lock (_gate) return ((ICollection<KeyValuePair<string, object>>)_items).Contains(item); }
        void ICollection<KeyValuePair<string, object>>.CopyTo(KeyValuePair<string, object>[] array, int index) { lock (_gate) ((ICollection<KeyValuePair<string, object>>)_items).CopyTo(array, index); }
        bool ICollection<KeyValuePair<string, object>>.Remove(KeyValuePair<string, object> item) => Remove(item.Key);
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() { lock (_gate) return _items.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    [ContentProperty(nameof(Setters))]
    public sealed class Style
    {
        public Style(Type targetType) { TargetType = targetType ?? throw new ArgumentNullException(nameof(targetType)); }
        public Type TargetType { get; }
        public IList<Setter> Setters { get; } = new List<Setter>();
        public Style BasedOn { get; set; }
        public bool ApplyToDerivedTypes { get; set; }

        // Setters of BasedOn styles first, so that the derived ones win.
        internal IEnumerable<Setter> Chain()
        {
            var styles = new List<Style>();
            for (var s = this; s != null && !styles.Contains(s); s = s.BasedOn) styles.Insert(0, s);
            return styles.SelectMany(s => s.Setters.ToList());
        }
    }

    public sealed class Setter
    {
        public BindableProperty Property { get; set; }
        public object Value { get; set; }
    }

    public abstract class Behavior : BindableObject
    {
        protected Behavior() : this(typeof(BindableObject)) { }
        internal Behavior(Type associatedType) { AssociatedType = associatedType; }
        protected Type AssociatedType { get; }

        internal void AttachTo(BindableObject bindable)
        {
            if (!AssociatedType.IsInstanceOfType(bindable))
                throw new InvalidOperationException($"bindable not an instance of AssociatedType {AssociatedType.Name}");
            OnAttachedTo(bindable);
        }

        internal void DetachFrom(BindableObject bindable) => OnDetachingFrom(bindable);

        protected virtual void OnAttachedTo(BindableObject bindable) { }
        protected virtual void OnDetachingFrom(BindableObject bindable) { }
    }

    public abstract class Behavior<T> : Behavior where T : BindableObject
    {
        protected Behavior() : base(typeof(T)) { }
        protected override void OnAttachedTo(BindableObject bindable) { base.OnAttachedTo(bindable); OnAttachedTo((T)bindable); }
        protected virtual void OnAttachedTo(T bindable) { }
        protected override void OnDetachingFrom(BindableObject bindable) { OnDetachingFrom((T)bindable); base.OnDetachingFrom(bindable); }
        protected virtual void OnDetachingFrom(T bindable) { }
    }

    public abstract class Effect
    {
        internal Effect() { }
        public Element Element { get; internal set; }
        public bool IsAttached { get; internal set; }
        public string ResolveId { get; internal set; }
    }

    public class RoutingEffect : Effect
    {
        protected RoutingEffect(string effectId) { ResolveId = effectId; }
    }

    public static class NameScopeExtensions
    {
        public static T FindByName<T>(this Element element, string name) => (T)element.FindByName(name);
    }
}

namespace Xamarin.Forms.Internals
{
    public interface INameScope
    {
        void RegisterName(string name, object scopedElement);
        object FindByName(string name);
    }

    public class NameScope : INameScope
    {
        public static readonly BindableProperty NameScopeProperty =
            BindableProperty.CreateAttached("NameScope", typeof(INameScope), typeof(NameScope), null);

        readonly Dictionary<string, object> _names = new Dictionary<string, object>();

        public void RegisterName(string name, object scopedElement)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("name is empty", nameof(name));
            lock (_names)
            {
                if (_names.ContainsKey(name)) throw new ArgumentException($"An element with the name \"{name}\" already exists in this NameScope");
                _names[name] = scopedElement;
            }
        }

        public object FindByName(string name) { lock (_names) return _names.TryGetValue(name, out var v) ? v : null; }

        public static INameScope GetNameScope(BindableObject bindable) => (INameScope)bindable.GetValue(NameScopeProperty);
        public static void SetNameScope(BindableObject bindable, INameScope value) => bindable.SetValue(NameScopeProperty, value);
    }
}
