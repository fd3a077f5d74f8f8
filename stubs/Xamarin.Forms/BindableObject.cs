// Stand-in for Xamarin.Forms (part 1: bindable properties, bindings, converters of bound values).
// Written from the app's calls and the behaviour it relies on, not from Xamarin's code.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Xamarin.Forms
{
    /// <summary>
    /// Each BindableObject keeps one slot per property holding a local value, a style value, at
    /// most one binding and a dynamic-resource key; reads take the local value, then the style
    /// value, then the property's default, except BindingContext, which falls back to the inherited
    /// context. Writes go through SetCore, which (except for ClearStyle) validates and coerces,
    /// updates the slot under a lock, and notifies only when the effective value changed, then
    /// hands the new value to a TwoWay or OneWayToSource binding. A BindingExpression walks its
    /// dotted path by reflection from the binding's Source or the binding context, subscribes in
    /// OneWay and TwoWay mode to each INotifyPropertyChanged step, and pushes converted values back
    /// through SetCore. A context change re-applies every binding that follows the context before
    /// PropagateBindingContext passes the context on.
    /// </summary>
    public enum BindingMode { Default, TwoWay, OneWay, OneWayToSource, OneTime }

    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    public sealed class BindableProperty
    {
        public delegate bool ValidateValueDelegate(BindableObject bindable, object value);
        public delegate void BindingPropertyChangedDelegate(BindableObject bindable, object oldValue, object newValue);

        public string PropertyName { get; }
        public Type ReturnType { get; }
        public Type DeclaringType { get; }
        public object DefaultValue { get; }
        public BindingMode DefaultBindingMode { get; }
        public bool IsAttached { get; }
        internal ValidateValueDelegate ValidateValue { get; }
        internal BindingPropertyChangedDelegate PropertyChanged { get; }
        internal Func<BindableObject, object, object> Coerce { get; set; }
        internal Func<BindableObject, object> DefaultValueCreator { get; set; }
        internal object DefaultFor(BindableObject b) => DefaultValueCreator != null ? DefaultValueCreator(b) : DefaultValue;

        BindableProperty(string name, Type returnType, Type declaringType, object defaultValue, BindingMode mode,
            ValidateValueDelegate validate, BindingPropertyChangedDelegate changed, bool attached)
        {
            PropertyName = name ?? throw new ArgumentNullException(nameof(name));
            ReturnType = returnType ?? throw new ArgumentNullException(nameof(returnType));
            DeclaringType = declaringType;
            if (defaultValue == null && returnType.IsValueType && Nullable.GetUnderlyingType(returnType) == null)
                defaultValue = Activator.CreateInstance(returnType);
            DefaultValue = defaultValue;
            DefaultBindingMode = mode == BindingMode.Default ? BindingMode.OneWay : mode;
            ValidateValue = validate;
            PropertyChanged = changed;
            IsAttached = attached;
        }

        public static BindableProperty Create(string propertyName, Type returnType, Type declaringType, object defaultValue = null,
            BindingMode defaultBindingMode = BindingMode.OneWay, ValidateValueDelegate validateValue = null,
            BindingPropertyChangedDelegate propertyChanged = null)
            => new BindableProperty(propertyName, returnType, declaringType, defaultValue, defaultBindingMode, validateValue, propertyChanged, false);

        public static BindableProperty CreateAttached(string propertyName, Type returnType, Type declaringType, object defaultValue,
            BindingMode defaultBindingMode = BindingMode.OneWay, ValidateValueDelegate validateValue = null,
            BindingPropertyChangedDelegate propertyChanged = null)
            => new BindableProperty(propertyName, returnType, declaringType, defaultValue, defaultBindingMode, validateValue, propertyChanged, true);

        public override string ToString() => (DeclaringType?.Name ?? "?") + "." + PropertyName;
    }

    public abstract class BindableObject : INotifyPropertyChanged
    {
        public static readonly BindableProperty BindingContextProperty =
            BindableProperty.Create("BindingContext", typeof(object), typeof(BindableObject), null);

        sealed class Slot
        {
            public bool HasLocal, HasStyle;
            public object Local, StyleValue;
            public BindingExpression Binding;
            public string DynamicKey;
        }

        readonly object _gate = new object();
        readonly Dictionary<BindableProperty, Slot> _slots = new Dictionary<BindableProperty, Slot>();
        object _inheritedContext;

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler BindingContextChanged;

        public object BindingContext
        {
            get => GetValue(BindingContextProperty);
            set => SetValue(BindingContextProperty, value);
        }

        public object GetValue(BindableProperty property)
        {
            if (property == null) throw new ArgumentNullException(nameof(property));
            lock (_gate)
            {
                if (property == BindingContextProperty)
                    return _slots.TryGetValue(property, out var c) && c.HasLocal ? c.Local : _inheritedContext;
                return _slots.TryGetValue(property, out var s) ? Effective(property, s) : property.DefaultFor(this);
            }
        }

        object Effective(BindableProperty p, Slot s) => s.HasLocal ? s.Local : s.HasStyle ? s.StyleValue : p.DefaultFor(this);

        object Current(BindableProperty p, Slot s) => p == BindingContextProperty ? (s.HasLocal ? s.Local : _inheritedContext) : Effective(p, s);

        public void SetValue(BindableProperty property, object value) => SetCore(property, value, SetKind.Local);

        // A value the user gave (through a renderer): bindings stay, TwoWay ones write it back.
        internal void SetValueKeepingBindings(BindableProperty property, object value) => SetCore(property, value, SetKind.Renderer);

        internal enum SetKind { Local, Renderer, Binding, Dynamic, Style, ClearStyle }

        internal void SetCore(BindableProperty property, object value, SetKind kind)
        {
            if (property == null) throw new ArgumentNullException(nameof(property));
            if (kind != SetKind.ClearStyle)
            {
                if (property.ValidateValue != null && !property.ValidateValue(this, value))
                    throw new ArgumentException($"Value is an invalid value for {property.PropertyName}", nameof(value));
                if (property.Coerce != null) value = property.Coerce(this, value);
            }
            object oldValue, newValue;
            BindingExpression dropped = null, writeBack = null;
            lock (_gate)
            {
                if (!_slots.TryGetValue(property, out var s)) _slots[property] = s = new Slot();
                oldValue = Current(property, s);
                switch (kind)
                {
                    case SetKind.Style: s.HasStyle = true; s.StyleValue = value; break;
                    case SetKind.ClearStyle: s.HasStyle = false; s.StyleValue = null; break;
                    case SetKind.Dynamic:
                    case SetKind.Binding: s.HasLocal = true; s.Local = value; break;
                    default:
                        if (kind == SetKind.Local)
                        {
                            s.DynamicKey = null;
                            if (s.Binding != null && (s.Binding.Mode == BindingMode.OneWay || s.Binding.Mode == BindingMode.OneTime))
                            { dropped = s.Binding; s.Binding = null; }
                        }
                        s.HasLocal = true; s.Local = value;
                        if (s.Binding != null && (s.Binding.Mode == BindingMode.TwoWay || s.Binding.Mode == BindingMode.OneWayToSource))
                            writeBack = s.Binding;
                        break;
                }
                newValue = Current(property, s);
            }
            dropped?.Detach();
            if (Equals(oldValue, newValue)) return;
            if (property == BindingContextProperty) { BindingContextHasChanged(); }
            else
            {
                property.PropertyChanged?.Invoke(this, oldValue, newValue);
                OnPropertyChanged(property.PropertyName);
            }
            writeBack?.WriteBack(newValue);
        }

        public void ClearValue(BindableProperty property)
        {
            object oldValue, newValue;
            lock (_gate)
            {
                if (!_slots.TryGetValue(property, out var s)) return;
                oldValue = Current(property, s);
                s.HasLocal = false; s.Local = null; s.DynamicKey = null;
                newValue = Current(property, s);
            }
            if (Equals(oldValue, newValue)) return;
            if (property == BindingContextProperty) { BindingContextHasChanged(); return; }
            property.PropertyChanged?.Invoke(this, oldValue, newValue);
            OnPropertyChanged(property.PropertyName);
        }

        internal bool IsSetLocally(BindableProperty property)
        {
            lock (_gate) return _slots.TryGetValue(property, out var s) && (s.HasLocal || s.Binding != null);
        }

        public void SetBinding(BindableProperty targetProperty, BindingBase binding)
        {
            if (targetProperty == null) throw new ArgumentNullException(nameof(targetProperty));
            if (binding == null) throw new ArgumentNullException(nameof(binding));
            // Xamarin's SetBinding accepts any BindingBase; this stub throws NotSupportedException
            // for anything that is not a Binding.
            var b = binding as Binding ?? throw new NotSupportedException("Only Binding is supported");
            var expr = new BindingExpression(this, targetProperty, b);
            BindingExpression old;
            lock (_gate)
            {
                if (!_slots.TryGetValue(targetProperty, out var s)) _slots[targetProperty] = s = new Slot();
                old = s.Binding;
                s.Binding = expr;
                s.DynamicKey = null;
            }
            old?.Detach();
            expr.Apply(b.Source ?? (targetProperty == BindingContextProperty ? _inheritedContext : BindingContext));
        }

        public void RemoveBinding(BindableProperty property)
        {
            BindingExpression old = null;
            lock (_gate)
            {
                if (_slots.TryGetValue(property, out var s)) { old = s.Binding; s.Binding = null; }
            }
            old?.Detach();
        }

        internal bool IsBound(BindableProperty property, BindingExpression expr)
        {
            lock (_gate) return _slots.TryGetValue(property, out var s) && s.Binding == expr;
        }

        // Dynamic resources: the key is kept so that the value can be looked up again when the element moves.
        internal void SetDynamicKey(BindableProperty property, string key)
        {
            BindingExpression old = null;
            lock (_gate)
            {
                if (!_slots.TryGetValue(property, out var s)) _slots[property] = s = new Slot();
                s.DynamicKey = key;
                old = s.Binding; s.Binding = null;
            }
            old?.Detach();
        }

        internal List<KeyValuePair<BindableProperty, string>> DynamicKeys()
        {
            lock (_gate)
                return _slots.Where(kv => kv.Value.DynamicKey != null)
                    .Select(kv => new KeyValuePair<BindableProperty, string>(kv.Key, kv.Value.DynamicKey)).ToList();
        }

        // Binding context: a local value wins, otherwise the one inherited from the parent.
        internal void SetInheritedBindingContext(object context)
        {
            BindingExpression ctxBinding;
            bool changed;
            lock (_gate)
            {
                _slots.TryGetValue(BindingContextProperty, out var s);
                ctxBinding = s?.Binding;
                if (ctxBinding == null && s != null && s.HasLocal) { _inheritedContext = context; return; }
                changed = !Equals(_inheritedContext, context);
                _inheritedContext = context;
            }
            if (ctxBinding != null) { ctxBinding.Apply(context); return; }
            if (changed) BindingContextHasChanged();
        }

        internal object InheritedBindingContext { get { lock (_gate) return _inheritedContext; } }

        void BindingContextHasChanged()
        {
            var context = BindingContext;
            List<BindingExpression> bindings;
            lock (_gate)
                bindings = _slots.Where(kv => kv.Key != BindingContextProperty && kv.Value.Binding != null && kv.Value.Binding.FollowsContext)
                    .Select(kv => kv.Value.Binding).ToList();
            foreach (var b in bindings) b.Apply(context);
            OnBindingContextChanged();
            OnPropertyChanged(nameof(BindingContext));
            PropagateBindingContext(context);
        }

        internal virtual void PropagateBindingContext(object context) { }

        protected virtual void OnBindingContextChanged() => BindingContextChanged?.Invoke(this, EventArgs.Empty);

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        internal void RaisePropertyChanged(string name) => OnPropertyChanged(name);
    }

    public static class BindableObjectExtensions
    {
        public static void SetBinding(this BindableObject self, BindableProperty targetProperty, string path,
            BindingMode mode = BindingMode.Default, IValueConverter converter = null, string stringFormat = null)
            => self.SetBinding(targetProperty, new Binding(path, mode, converter, null, stringFormat));
    }

    public abstract class BindingBase
    {
        public BindingMode Mode { get; set; } = BindingMode.Default;
        public string StringFormat { get; set; }
    }

    public sealed class Binding : BindingBase
    {
        public const string SelfPath = ".";

        public Binding() { }

        public Binding(string path, BindingMode mode = BindingMode.Default, IValueConverter converter = null,
            object converterParameter = null, string stringFormat = null, object source = null)
        {
            Path = path;
            Mode = mode;
            Converter = converter;
            ConverterParameter = converterParameter;
            StringFormat = stringFormat;
            Source = source;
        }

        public string Path { get; set; }
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }
        public object Source { get; set; }
    }

    // One applied binding: follows INotifyPropertyChanged of every object on the path, pushes the value to the
    // target and, for TwoWay/OneWayToSource, writes the target's value back to the source.
    sealed class BindingExpression
    {
        readonly BindableObject _target;
        readonly BindableProperty _property;
        readonly Binding _binding;
        readonly string[] _parts;
        readonly object _gate = new object();
        readonly List<(INotifyPropertyChanged obj, PropertyChangedEventHandler handler)> _subscriptions = new List<(INotifyPropertyChanged, PropertyChangedEventHandler)>();
        object _source;
        bool _detached;
        int _depth;

        public BindingMode Mode { get; }
        public bool FollowsContext => _binding.Source == null;

        public BindingExpression(BindableObject target, BindableProperty property, Binding binding)
        {
            _target = target;
            _property = property;
            _binding = binding;
            Mode = binding.Mode == BindingMode.Default ? property.DefaultBindingMode : binding.Mode;
            var path = (binding.Path ?? "").Trim();
            // The path is split only on dots, and indexed properties are rejected while resolving,
            // so indexer steps such as Items[0], which Xamarin resolves, do not work here.
            _parts = path == "" || path == "." ? new string[0] : path.Split('.').Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
        }

        public void Detach()
        {
            lock (_gate) { _detached = true; Unsubscribe(); }
        }

        public void Apply(object source)
        {
            lock (_gate) { if (_detached) return; _source = source; }
            if (Mode == BindingMode.OneWayToSource) { Resolve(false, out _, out _); WriteBack(_target.GetValue(_property)); return; }
            Refresh();
        }

        void Refresh()
        {
            if (!Resolve(Mode == BindingMode.OneWay || Mode == BindingMode.TwoWay, out var value, out var ok)) return;
            if (Mode == BindingMode.OneWayToSource) return;
            object v;
            if (!ok) v = _property.DefaultFor(_target);
            else
            {
                v = value;
                try
                {
                    // Converters get CultureInfo.InvariantCulture here, where Xamarin passes
                    // CultureInfo.CurrentUICulture, so a culture-dependent converter can give
                    // other results than in Xamarin.
                    if (_binding.Converter != null)
                        v = _binding.Converter.Convert(v, _property.ReturnType, _binding.ConverterParameter, CultureInfo.InvariantCulture);
                    if (_binding.StringFormat != null && (_property.ReturnType == typeof(string) || _property.ReturnType == typeof(object)))
                        v = string.Format(_binding.StringFormat, v);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"[binding] {_property} <- '{_binding.Path}': {ex.GetType().Name}: {ex.Message}");
                    return;
                }
                if (v == null && _property.ReturnType.IsValueType) v = _property.DefaultFor(_target);
                if (!ValueConversion.TryConvert(v, _property.ReturnType, out v)) return;
            }
            if (!_target.IsBound(_property, this)) return;
            _target.SetCore(_property, v, BindableObject.SetKind.Binding);
        }

        // Walks the path from the source; returns false when detached. ok = every step found a value.
        bool Resolve(bool subscribe, out object value, out bool ok)
        {
            value = null; ok = false;
            lock (_gate)
            {
                if (_detached) return false;
                Unsubscribe();
                object current = _source;
                ok = true;
                for (int i = 0; i < _parts.Length; i++)
                {
                    if (current == null) { ok = false; break; }
                    var name = _parts[i];
                    if (subscribe && current is INotifyPropertyChanged npc)
                    {
                        PropertyChangedEventHandler h = (s, e) =>
                        {
                            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == name) OnSourceChanged();
                        };
                        npc.PropertyChanged += h;
                        _subscriptions.Add((npc, h));
                    }
                    var pi = ValueConversion.FindProperty(current.GetType(), name);
                    if (pi == null || pi.GetIndexParameters().Length > 0 || !pi.CanRead) { ok = false; current = null; break; }
                    try { current = pi.GetValue(current); }
                    catch (Exception ex)
                    {
                        var inner = ex is System.Reflection.TargetInvocationException tie && tie.InnerException != null ? tie.InnerException : ex;
                        Console.Error.WriteLine($"[binding] {_property} <- '{_binding.Path}': {inner.GetType().Name}: {inner.Message}");
                        return false;
                    }
                }
                value = current;
            }
            return true;
        }

        void OnSourceChanged()
        {
            if (_depth > 8) return;
            _depth++;
            try { Refresh(); } finally { _depth--; }
        }

        public void WriteBack(object targetValue)
        {
            if (Mode != BindingMode.TwoWay && Mode != BindingMode.OneWayToSource) return;
            if (_parts.Length == 0) return;
            object owner;
            System.Reflection.PropertyInfo pi;
            lock (_gate)
            {
                if (_detached) return;
                owner = _source;
                for (int i = 0; i < _parts.Length - 1 && owner != null; i++)
                {
                    var step = ValueConversion.FindProperty(owner.GetType(), _parts[i]);
                    owner = step == null || step.GetIndexParameters().Length > 0 ? null : SafeGet(step, owner);
                }
                if (owner == null) return;
                pi = ValueConversion.FindProperty(owner.GetType(), _parts[_parts.Length - 1]);
            }
            if (pi == null || !pi.CanWrite || pi.GetIndexParameters().Length > 0) return;
            var v = targetValue;
            try
            {
                // ConvertBack likewise gets InvariantCulture instead of Xamarin's
                // CurrentUICulture.
                if (_binding.Converter != null)
                    v = _binding.Converter.ConvertBack(v, pi.PropertyType, _binding.ConverterParameter, CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[binding] {_property} -> '{_binding.Path}': {ex.GetType().Name}: {ex.Message}");
                return;
            }
            if (!ValueConversion.TryConvert(v, pi.PropertyType, out v)) return;
            if (_depth > 8) return;
            _depth++;
            try { pi.SetValue(owner, v); }
            catch (System.Reflection.TargetInvocationException ex) when (ex.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
            finally { _depth--; }
        }

        static object SafeGet(System.Reflection.PropertyInfo pi, object o)
        {
            try { return pi.GetValue(o); } catch { return null; }
        }

        void Unsubscribe()
        {
            foreach (var (obj, h) in _subscriptions) obj.PropertyChanged -= h;
            _subscriptions.Clear();
        }
    }
}
