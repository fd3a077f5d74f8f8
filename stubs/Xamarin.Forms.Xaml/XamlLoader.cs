// Stand-in for Xamarin.Forms.Xaml's run-time XAML loader (Extensions.LoadFromXaml): reads the .xaml file embedded in
// the calling type's assembly and builds real Xamarin.Forms (stand-in) objects into the given root. It supports what
// the app's XAML uses: elements of the Forms, x: and clr-namespace xmlns, attributes with their conversions, attached
// properties, property elements, content properties, collections and dictionaries (x:Key, implicit styles), element
// text content, x:Name (NameScope), markup extensions (StaticResource, DynamicResource, Binding, x:Static,
// x:Reference, x:Null, x:Type, OnPlatform), <OnPlatform>/<On>, Style/Setter, DataTemplate and event handlers.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Shapes;

namespace Xamarin.Forms.Xaml
{
    public static class Extensions
    {
        public static TXaml LoadFromXaml<TXaml>(this TXaml view, Type callingType)
        {
            var (file, text) = XamlResources.Find(callingType);
            new XamlLoader(view, callingType, file).Load(text);
            return view;
        }
    }

    internal static class XamlResources
    {
        static readonly ConcurrentDictionary<Assembly, Dictionary<string, (string File, string Text)>> ByAssembly =
            new ConcurrentDictionary<Assembly, Dictionary<string, (string, string)>>();

        public static (string File, string Text) Find(Type callingType)
        {
            var map = ByAssembly.GetOrAdd(callingType.Assembly, Scan);
            if (!map.TryGetValue(callingType.FullName, out var found))
                throw new XamlParseException($"No embedded .xaml resource with x:Class=\"{callingType.FullName}\" in assembly {callingType.Assembly.GetName().Name}", callingType.FullName, 0, 0);
            return found;
        }

        static Dictionary<string, (string, string)> Scan(Assembly asm)
        {
            var map = new Dictionary<string, (string, string)>();
            foreach (var name in asm.GetManifestResourceNames().Where(n => n.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase)))
            {
                string text;
                using (var stream = asm.GetManifestResourceStream(name))
                using (var reader = new System.IO.StreamReader(stream))
                    text = reader.ReadToEnd();
                string cls = null;
                try
                {
                    using (var xr = XmlReader.Create(new System.IO.StringReader(text)))
                        if (xr.MoveToContent() == XmlNodeType.Element)
                            cls = xr.GetAttribute("Class", XamlLoader.XNs);
                }
                catch (XmlException) { }
                if (!string.IsNullOrWhiteSpace(cls)) map[cls.Trim()] = (name, text);
            }
            return map;
        }
    }

    internal sealed class XamlLoader
    {
        public const string FormsNs = "http://xamarin.com/schemas/2014/forms";
        public const string XNs = "http://schemas.microsoft.com/winfx/2009/xaml";
        static readonly Assembly FormsAssembly = typeof(BindableObject).Assembly;
        static readonly ConcurrentDictionary<string, Type> TypeCache = new ConcurrentDictionary<string, Type>();

        readonly object root;
        readonly Assembly localAssembly;
        readonly string file;

        public XamlLoader(object root, Type callingType, string file)
        {
            this.root = root;
            localAssembly = callingType.Assembly;
            this.file = file;
        }

        // ---- context: x:Name scopes (a template's own scope falls back to the page's), ancestors for StaticResource
        sealed class Scope
        {
            public readonly INameScope Names; public readonly Scope Outer;
            public Scope(INameScope names, Scope outer) { Names = names; Outer = outer; }
            public object Find(string name)
            {
                for (var s = this; s != null; s = s.Outer)
                {
                    var o = s.Names.FindByName(name);
                    if (o != null) return o;
                }
                return null;
            }
        }

        sealed class Ctx
        {
            public readonly Scope Scope; public readonly List<Action> Deferred = new List<Action>(); public bool Final;
            public Ctx(Scope scope) { Scope = scope; }
        }

        sealed class Chain
        {
            public readonly object Instance; public readonly Chain Parent;
            public Chain(object instance, Chain parent) { Instance = instance; Parent = parent; }
        }

        sealed class DynamicResourceRef { public string Key; }
        sealed class ForwardReference : Exception { }

        sealed class Member
        {
            public string Name; public BindableProperty Bp; public PropertyInfo Pi; public Type Type;
            public object Get(object target) =>
                Pi != null && Pi.GetGetMethod() != null ? Pi.GetValue(target) : ((BindableObject)target).GetValue(Bp);
        }

        // ---- entry
        public void Load(string text)
        {
            XDocument doc;
            try { doc = XDocument.Parse(text, LoadOptions.SetLineInfo); }
            catch (XmlException ex) { throw new XamlParseException(ex.Message, file, ex.LineNumber, ex.LinePosition, ex); }
            var e = doc.Root;
            var type = ResolveElementType(e);
            if (!type.IsInstanceOfType(root)) throw Error(e, $"The root object {root.GetType().FullName} is not a {type.FullName}");
            var names = new NameScope();
            if (root is BindableObject bo) NameScope.SetNameScope(bo, names);
            var ctx = new Ctx(new Scope(names, null));
            try
            {
                Populate(root, e, ctx, new Chain(root, null));
                RunDeferred(ctx);
            }
            catch (ForwardReference) { throw Error(e, "An x:Reference to an element that does not exist (yet) is not supported here"); }
        }

        static void RunDeferred(Ctx ctx)
        {
            ctx.Final = true;
            foreach (var a in ctx.Deferred.ToList()) a();
        }

        // ---- elements
        object Create(XElement e, Ctx ctx, Chain chain)
        {
            try
            {
                if (e.Name.NamespaceName == FormsNs && e.Name.LocalName == "OnPlatform") return EvaluateOnPlatform(e, ctx, chain);
                if (e.Name.NamespaceName == XNs && e.Name.LocalName == "Array") return MakeArray(e, ctx, chain);
                var type = ResolveElementType(e);
                if (type == typeof(DataTemplate)) return MakeTemplate(e, ctx, chain);
                if (typeof(Setter).IsAssignableFrom(type)) return MakeSetter(e, ctx, chain);
                if (!e.HasElements && CanConvertString(type) && (TextOf(e) != null || type == typeof(string))) return ConvertString(TextOf(e) ?? "", type, e, null);
                var consumed = new HashSet<XAttribute>();
                var instance = Instantiate(type, e, ctx, chain, consumed);
                Populate(instance, e, ctx, new Chain(instance, chain), consumed);
                return instance;
            }
            catch (Exception ex) when (!(ex is XamlParseException) && !(ex is ForwardReference)) { throw Error(e, Unwrap(ex).Message, ex); }
        }

        object Instantiate(Type type, XElement e, Ctx ctx, Chain chain, HashSet<XAttribute> consumed)
        {
            if (type.IsAbstract || type.IsInterface) throw Error(e, $"Cannot create an instance of abstract type {type.FullName}");
            // A constructor whose parameters all match attributes by name (e.g. Style(Type targetType)) comes first.
            var attrs = e.Attributes().Where(a => !a.IsNamespaceDeclaration && a.Name.Namespace == XNamespace.None).ToList();
            foreach (var ctor in type.GetConstructors().OrderByDescending(c => c.GetParameters().Length))
            {
                var ps = ctor.GetParameters();
                // Parameters are matched to attributes by their own names, ignoring case, as with
                // Style's targetType and TargetType; Xamarin.Forms matches the name given in each
                // parameter's [Parameter] attribute.
                var matched = ps.Select(p => attrs.FirstOrDefault(a => string.Equals(a.Name.LocalName, p.Name, StringComparison.OrdinalIgnoreCase))).ToList();
                if (ps.Length == 0 || matched.Any(m => m == null)) continue;
                var args = ps.Select((p, i) => ValueOfAttribute(matched[i], p.ParameterType, p.Name, ctx, chain)).ToArray();
                foreach (var m in matched) consumed.Add(m);
                return ctor.Invoke(args);
            }
            if (type.IsValueType || type.GetConstructor(Type.EmptyTypes) != null) return Activator.CreateInstance(type);
            throw Error(e, $"Type {type.FullName} has no parameterless constructor and no constructor matching its attributes");
        }

        void Populate(object instance, XElement e, Ctx ctx, Chain chain, HashSet<XAttribute> consumed = null)
        {
            var xname = (string)e.Attribute(XName.Get("Name", XNs));
            if (!string.IsNullOrWhiteSpace(xname))
            {
                ctx.Scope.Names.RegisterName(xname.Trim(), instance);
                if (instance is Element el && el.StyleId == null) el.StyleId = xname.Trim();
            }
            // An element carrying x:Arguments fails here, while Xamarin.Forms passes those
            // arguments to a matching constructor.
            if (e.Attribute(XName.Get("Arguments", XNs)) != null) throw Error(e, "x:Arguments is not supported by the XAML stand-in");

            var children = e.Elements().ToList();
            // Resources first, so that attributes and content can use them.
            foreach (var pe in children.Where(c => IsPropertyElement(c) && c.Name.LocalName.EndsWith(".Resources", StringComparison.Ordinal)))
                SetPropertyElement(instance, pe, ctx, chain);
            foreach (var a in e.Attributes())
                if (consumed == null || !consumed.Contains(a)) SetAttribute(instance, a, ctx, chain);

            var content = new List<XElement>();
            foreach (var c in children)
            {
                if (!IsPropertyElement(c)) content.Add(c);
                else if (!c.Name.LocalName.EndsWith(".Resources", StringComparison.Ordinal)) SetPropertyElement(instance, c, ctx, chain);
            }

            var cpName = ContentPropertyName(instance.GetType());
            if (content.Count == 0)
            {
                var text = TextOf(e);
                if (text == null) return;
                if (cpName == null) throw Error(e, $"{instance.GetType().Name} has no content property for the text '{text}'");
                var m = FindMember(instance.GetType(), cpName, e);
                Assign(instance, m, ConvertString(text, m.Type, e, m.Name), e);
                return;
            }
            if (cpName != null) ApplyElements(instance, FindMember(instance.GetType(), cpName, e), content, ctx, chain, e);
            else foreach (var c in content) AddTo(instance, Create(c, ctx, chain), KeyOf(c), c);
        }

        static bool IsPropertyElement(XElement e) => e.Name.LocalName.Contains('.');

        static string TextOf(XElement e)
        {
            var t = string.Concat(e.Nodes().OfType<XText>().Select(x => x.Value)).Trim();
            return t.Length == 0 ? null : t;
        }

        static string KeyOf(XElement e) => ((string)e.Attribute(XName.Get("Key", XNs)))?.Trim();

        void SetPropertyElement(object instance, XElement pe, Ctx ctx, Chain chain)
        {
            var local = pe.Name.LocalName;
            int dot = local.LastIndexOf('.');
            var owner = ResolveType(pe.Name.Namespace, local.Substring(0, dot), pe, null);
            var prop = local.Substring(dot + 1);
            var m = owner.IsInstanceOfType(instance) ? FindMember(instance.GetType(), prop, pe) : FindAttached(owner, prop, pe);
            var elements = pe.Elements().ToList();
            if (elements.Count == 0)
            {
                var text = TextOf(pe);
                if (text != null) Assign(instance, m, ConvertString(text, m.Type, pe, m.Name), pe);
                return;
            }
            ApplyElements(instance, m, elements, ctx, chain, pe);
        }

        // One element assignable to the property: set it; otherwise add each to the collection the property holds.
        void ApplyElements(object instance, Member m, List<XElement> elements, Ctx ctx, Chain chain, XElement at)
        {
            var values = elements.Select(c => (Value: Create(c, ctx, chain), Key: KeyOf(c), At: c)).ToList();
            if (values.Count == 1)
            {
                var v = values[0].Value;
                if (v == null || m.Type.IsInstanceOfType(v) || v is BindingBase || !IsCollectionType(m.Type))
                {
                    if (v is ResourceDictionary rd && !CanSet(m) && m.Get(instance) is ResourceDictionary current)
                    {
                        foreach (var kv in (IDictionary<string, object>)rd) ((IDictionary<string, object>)current)[kv.Key] = kv.Value;
                        return;
                    }
                    Assign(instance, m, v, values[0].At);
                    return;
                }
            }
            var coll = m.Get(instance);
            if (coll == null) throw Error(at, $"Property {m.Name} is null; cannot add items to it");
            foreach (var v in values) AddTo(coll, v.Value, v.Key, v.At);
        }

        static bool CanSet(Member m) => m.Bp != null || m.Pi?.GetSetMethod() != null;

        static bool IsCollectionType(Type t) =>
            typeof(IEnumerable).IsAssignableFrom(t) && t != typeof(string);

        void AddTo(object coll, object item, string key, XElement at)
        {
            if (coll is ResourceDictionary rd)
            {
                if (key != null)
                {
                    var d = (IDictionary<string, object>)rd;
                    if (d.ContainsKey(key)) throw Error(at, $"A resource with the key '{key}' is already present");
                    d.Add(key, item);
                }
                else if (item is Style style) rd.Add(style);
                else throw Error(at, "Resources need an x:Key (only a Style may go without one)");
                return;
            }
            if (key != null && coll is IDictionary dict) { dict.Add(key, item); return; }
            if (coll is IList list) { list.Add(item); return; }
            foreach (var itf in coll.GetType().GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ICollection<>)))
            {
                var t = itf.GetGenericArguments()[0];
                if (key != null && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(KeyValuePair<,>))
                {
                    itf.GetMethod("Add").Invoke(coll, new[] { Activator.CreateInstance(t, key, item) });
                    return;
                }
                if (item == null ? !t.IsValueType : t.IsInstanceOfType(item))
                {
                    itf.GetMethod("Add").Invoke(coll, new[] { item });
                    return;
                }
            }
            var add = coll.GetType().GetMethods().FirstOrDefault(mi => mi.Name == "Add" && mi.GetParameters().Length == 1
                                                                   && (item == null || mi.GetParameters()[0].ParameterType.IsInstanceOfType(item)));
            if (add == null) throw Error(at, $"Cannot add a {item?.GetType().Name ?? "null"} to a {coll.GetType().Name}");
            add.Invoke(coll, new[] { item });
        }

        // ---- attributes
        void SetAttribute(object instance, XAttribute a, Ctx ctx, Chain chain)
        {
            // Every attribute in the x: namespace is passed over here, so an x:FactoryMethod is
            // silently ignored and the type is built by its constructor, unlike Xamarin.Forms,
            // which calls the named factory method.
            if (a.IsNamespaceDeclaration || a.Name.NamespaceName == XNs) return;
            var e = a.Parent;
            var local = a.Name.LocalName;
            try
            {
                Member m;
                if (local.Contains('.'))
                {
                    var ns = a.Name.Namespace == XNamespace.None ? e.GetDefaultNamespace() : a.Name.Namespace;
                    int dot = local.LastIndexOf('.');
                    var owner = ResolveType(ns, local.Substring(0, dot), e, null);
                    var prop = local.Substring(dot + 1);
                    m = owner.IsInstanceOfType(instance) ? FindMember(instance.GetType(), prop, a) : FindAttached(owner, prop, a);
                }
                else if (a.Name.Namespace != XNamespace.None) return;   // design-time and other foreign attributes
                else
                {
                    m = TryFindMember(instance.GetType(), local);
                    if (m == null)
                    {
                        var ev = FindMostDerived(instance.GetType(), t => t.GetEvent(local, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly));
                        if (ev == null) throw Error(a, $"No property, bindable property, or event found for '{local}' on {instance.GetType().Name}");
                        WireEvent(instance, ev, a.Value.Trim(), a);
                        return;
                    }
                }
                Assign(instance, m, ValueOfAttribute(a, m.Type, m.Name, ctx, chain), a);
            }
            catch (ForwardReference) when (!ctx.Final)
            {
                ctx.Deferred.Add(() => SetAttribute(instance, a, ctx, chain));
            }
            catch (Exception ex) when (!(ex is XamlParseException) && !(ex is ForwardReference)) { throw Error(a, Unwrap(ex).Message, ex); }
        }

        object ValueOfAttribute(XAttribute a, Type type, string memberName, Ctx ctx, Chain chain)
        {
            if (MarkupParser.IsMarkup(a.Value, out var literal))
            {
                MarkupNode node;
                try { node = MarkupParser.Parse(a.Value); }
                catch (FormatException ex) { throw Error(a, ex.Message, ex); }
                return Provide(node, type, memberName, a.Parent, ctx, chain, a);
            }
            return ConvertString(literal, type, a, memberName);
        }

        void Assign(object target, Member m, object value, XObject at)
        {
            if (value is BindingBase binding)
            {
                if (m.Bp == null || !(target is BindableObject bo)) throw Error(at, $"{m.Name} is not a bindable property; it cannot take a Binding");
                bo.SetBinding(m.Bp, binding);
                return;
            }
            if (value is DynamicResourceRef dyn)
            {
                if (m.Bp == null || !(target is Element el)) throw Error(at, $"{m.Name} is not a bindable property of an Element; it cannot take a DynamicResource");
                el.SetDynamicResource(m.Bp, dyn.Key);
                return;
            }
            value = Coerce(value, m.Type, at, m.Name);
            if (m.Bp != null && target is BindableObject b) b.SetValue(m.Bp, value);
            else if (m.Pi != null && m.Pi.GetSetMethod() != null) m.Pi.SetValue(target, value);
            else throw Error(at, $"Property {m.Name} is read-only");
        }

        // ---- members
        Member FindMember(Type type, string name, XObject at) =>
            TryFindMember(type, name) ?? throw Error(at, $"No property or bindable property '{name}' found on {type.Name}");

        static Member TryFindMember(Type type, string name)
        {
            var bp = FindBindableProperty(type, name);
            var pi = FindMostDerived(type, t => t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly));
            if (bp == null && pi == null) return null;
            return new Member { Name = name, Bp = bp, Pi = pi, Type = bp?.ReturnType ?? pi.PropertyType };
        }

        Member FindAttached(Type owner, string name, XObject at)
        {
            var bp = FindBindableProperty(owner, name) ?? throw Error(at, $"No attached property '{name}' found on {owner.Name}");
            return new Member { Name = name, Bp = bp, Type = bp.ReturnType };
        }

        static BindableProperty FindBindableProperty(Type type, string name) =>
            FindMostDerived(type, t => t.GetField(name + "Property", BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly))
                ?.GetValue(null) as BindableProperty;

        static T FindMostDerived<T>(Type type, Func<Type, T> find) where T : class
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                var found = find(t);
                if (found != null) return found;
            }
            return null;
        }

        static string ContentPropertyName(Type type)
        {
            for (var t = type; t != null; t = t.BaseType)
                foreach (var cad in t.GetCustomAttributesData())
                    if (cad.AttributeType.Name == "ContentPropertyAttribute" && cad.ConstructorArguments.Count == 1)
                        return cad.ConstructorArguments[0].Value as string;
            return null;
        }

        // ---- events: handler methods are looked up on the root object (the page), base types included
        void WireEvent(object instance, EventInfo ev, string handler, XObject at)
        {
            var invoke = ev.EventHandlerType.GetMethod("Invoke");
            var ps = invoke.GetParameters().Select(p => p.ParameterType).ToArray();
            var candidates = new List<MethodInfo>();
            for (var t = root.GetType(); t != null; t = t.BaseType)
                candidates.AddRange(t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                                     .Where(mi => mi.Name == handler));
            foreach (var mi in candidates.OrderByDescending(mi => mi.GetParameters().Select(p => p.ParameterType).SequenceEqual(ps)))
            {
                var mps = mi.GetParameters();
                if (mps.Length != ps.Length || !mps.Select((p, i) => p.ParameterType.IsAssignableFrom(ps[i])).All(ok => ok)) continue;
                var d = Delegate.CreateDelegate(ev.EventHandlerType, root, mi, false);
                if (d == null) continue;
                ev.AddEventHandler(instance, d);
                return;
            }
            throw Error(at, $"No method '{handler}' compatible with event {ev.Name} ({ev.EventHandlerType.Name}) found on {root.GetType().FullName}");
        }

        // ---- markup extensions
        object Provide(MarkupNode node, Type type, string memberName, XElement e, Ctx ctx, Chain chain, XObject at)
        {
            object Arg(string key, bool positional = true)
            {
                foreach (var kv in node.Args)
                    if ((kv.Key == null && positional) || string.Equals(kv.Key, key, StringComparison.Ordinal))
                        return kv.Value is MarkupNode n ? Provide(n, typeof(object), key, e, ctx, chain, at) : kv.Value;
                return null;
            }

            switch (node.LocalName)
            {
                case "StaticResource":
                {
                    var key = Arg("Key") as string ?? throw Error(at, "StaticResource without a key");
                    if (!TryFindResource(key, chain, out var value)) throw Error(at, $"StaticResource not found for key {key}");
                    return value;
                }
                case "DynamicResource":
                    return new DynamicResourceRef { Key = Arg("Key") as string ?? throw Error(at, "DynamicResource without a key") };
                case "Binding":
                    return MakeBinding(node, e, ctx, chain, at);
                case "Static":
                    return StaticMember(Arg("Member") as string ?? throw Error(at, "x:Static without a member"), e, at);
                case "Reference":
                {
                    var name = Arg("Name") as string ?? throw Error(at, "x:Reference without a name");
                    var found = ctx.Scope.Find(name);
                    if (found != null) return found;
                    if (!ctx.Final) throw new ForwardReference();
                    throw Error(at, $"Can not find the object referenced by `{name}`");
                }
                case "Null":
                    return null;
                case "Type":
                    return ResolveTypeName(Arg("TypeName") as string ?? throw Error(at, "x:Type without a type"), e, at);
                case "OnPlatform":
                {
                    object chosen = null; bool found = false;
                    foreach (var kv in node.Args)
                        if (kv.Key != null && kv.Key != "Default" && kv.Key != "Converter" && kv.Key != "ConverterParameter"
                            && string.Equals(kv.Key, Device.RuntimePlatform, StringComparison.OrdinalIgnoreCase))
                        { chosen = kv.Value; found = true; }
                    if (!found) { chosen = node.Args.FirstOrDefault(kv => kv.Key == "Default").Value; found = chosen != null; }
                    if (!found) return type != null && type.IsValueType ? Activator.CreateInstance(type) : null;
                    return chosen is MarkupNode mn ? Provide(mn, type, memberName, e, ctx, chain, at) : ConvertString((string)chosen, type, at, memberName);
                }
                default:
                    // Only the extensions listed above are known; a custom markup extension class
                    // named in XAML, which Xamarin.Forms would instantiate and ask for its value,
                    // fails here with this error.
                    throw Error(at, $"Markup extension {{{node.Name}}} is not supported by the XAML stand-in");
            }
        }

        Binding MakeBinding(MarkupNode node, XElement e, Ctx ctx, Chain chain, XObject at)
        {
            var b = new Binding();
            string path = null;
            foreach (var kv in node.Args)
            {
                object Value() => kv.Value is MarkupNode n ? Provide(n, typeof(object), kv.Key, e, ctx, chain, at) : kv.Value;
                switch (kv.Key)
                {
                    case null: case "Path": path = (string)Value(); break;
                    case "Mode": b.Mode = (BindingMode)Enum.Parse(typeof(BindingMode), ((string)Value()).Trim(), true); break;
                    case "Converter":
                        b.Converter = Value() as IValueConverter ?? throw Error(at, "Binding Converter is not an IValueConverter");
                        break;
                    case "ConverterParameter": b.ConverterParameter = Value(); break;
                    case "StringFormat": b.StringFormat = (string)Value(); break;
                    case "Source": b.Source = Value(); break;
                    default:
                    {
                        var pi = typeof(Binding).GetProperty(kv.Key) ?? throw Error(at, $"Binding has no property {kv.Key}");
                        var v = Value();
                        pi.SetValue(b, v is string s ? ConvertString(s, pi.PropertyType, at, kv.Key) : v);
                        break;
                    }
                }
            }
            b.Path = string.IsNullOrWhiteSpace(path) ? "." : path.Trim();
            return b;
        }

        bool TryFindResource(string key, Chain chain, out object value)
        {
            for (var c = chain; c != null; c = c.Parent)
            {
                ResourceDictionary rd = c.Instance as ResourceDictionary;
                if (rd == null && c.Instance is VisualElement ve) rd = ve.Resources;
                if (rd == null && c.Instance is Application app) rd = app.Resources;
                if (rd != null && ((IDictionary<string, object>)rd).TryGetValue(key, out value)) return true;
            }
            var appRd = Application.Current?.Resources;
            if (appRd != null && ((IDictionary<string, object>)appRd).TryGetValue(key, out value)) return true;
            value = null;
            return false;
        }

        object StaticMember(string spec, XElement e, XObject at)
        {
            int dot = spec.LastIndexOf('.');
            if (dot < 0) throw Error(at, $"x:Static needs Type.Member, not '{spec}'");
            var type = ResolveTypeName(spec.Substring(0, dot).Trim(), e, at);
            var name = spec.Substring(dot + 1).Trim();
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.FlattenHierarchy;
            var pi = type.GetProperty(name, flags);
            if (pi != null) return pi.GetValue(null);
            var fi = type.GetField(name, flags);
            if (fi != null) return fi.GetValue(null);
            throw Error(at, $"No static member {name} found on {type.FullName}");
        }

        // ---- special elements
        object EvaluateOnPlatform(XElement e, Ctx ctx, Chain chain)
        {
            var ta = e.Attribute(XName.Get("TypeArguments", XNs)) ?? throw Error(e, "OnPlatform needs x:TypeArguments");
            var type = ResolveTypeName(ta.Value.Trim(), e, ta);
            var platform = Device.RuntimePlatform;
            foreach (var on in e.Elements().Where(c => c.Name.LocalName == "On"))
            {
                var platforms = ((string)on.Attribute("Platform") ?? "").Split(',').Select(p => p.Trim());
                if (platform == null || !platforms.Contains(platform, StringComparer.OrdinalIgnoreCase)) continue;
                var va = on.Attribute("Value");
                if (va != null) return Coerce(ValueOfAttribute(va, type, null, ctx, chain), type, va, null);
                var el = on.Elements().FirstOrDefault(c => !IsPropertyElement(c)) ?? on.Elements("Value").FirstOrDefault()?.Elements().FirstOrDefault();
                if (el != null) return Coerce(Create(el, ctx, chain), type, el, null);
                var text = TextOf(on);
                if (text != null) return ConvertString(text, type, on, null);
            }
            var def = e.Attribute("Default");
            if (def != null) return Coerce(ValueOfAttribute(def, type, null, ctx, chain), type, def, null);
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }

        object MakeArray(XElement e, Ctx ctx, Chain chain)
        {
            var ta = e.Attribute("Type") ?? throw Error(e, "x:Array needs a Type");
            var type = (Type)ValueOfAttribute(ta, typeof(Type), "Type", ctx, chain);
            var items = e.Elements().Select(c => Coerce(Create(c, ctx, chain), type, c, null)).ToList();
            var array = Array.CreateInstance(type, items.Count);
            for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
            return array;
        }

        object MakeSetter(XElement e, Ctx ctx, Chain chain)
        {
            Type target = null;
            // Only an enclosing Style supplies the target type; Xamarin.Forms also takes it from
            // an enclosing Trigger, so a Setter inside a trigger that is not itself under a Style
            // fails here.
            for (var c = chain; c != null && target == null; c = c.Parent) target = (c.Instance as Style)?.TargetType;
            if (target == null) throw Error(e, "A Setter must be inside a Style with a TargetType");
            var pa = e.Attribute("Property") ?? throw Error(e, "Setter without Property");
            var pname = pa.Value.Trim();
            BindableProperty bp;
            if (pname.Contains('.'))
            {
                int dot = pname.LastIndexOf('.');
                bp = FindBindableProperty(ResolveTypeName(pname.Substring(0, dot), e, pa), pname.Substring(dot + 1));
            }
            else bp = FindBindableProperty(target, pname);
            if (bp == null) throw Error(pa, $"No bindable property '{pname}' found on {target.Name}");
            var setter = new Setter { Property = bp };
            object value;
            var va = e.Attribute("Value");
            if (va != null) value = ValueOfAttribute(va, bp.ReturnType, bp.PropertyName, ctx, chain);
            else
            {
                var el = e.Elements().FirstOrDefault(c => c.Name.LocalName == "Setter.Value")?.Elements().FirstOrDefault()
                         ?? e.Elements().FirstOrDefault(c => !IsPropertyElement(c));
                if (el != null) value = Create(el, ctx, new Chain(setter, chain));
                else value = ConvertString(TextOf(e) ?? "", bp.ReturnType, e, bp.PropertyName);
            }
            // Xamarin.Forms accepts a Binding or a DynamicResource as a Setter value; here both
            // are rejected.
            if (value is BindingBase || value is DynamicResourceRef) throw Error(e, "Bindings and DynamicResources as Setter values are not supported by the XAML stand-in");
            setter.Value = Coerce(value, bp.ReturnType, e, bp.PropertyName);
            return setter;
        }

        // Not instantiated now: each CreateContent() builds a fresh copy, with its own NameScope (falling back to the
        // page's), resources looked up from where the template was defined, events wired to the root object.
        object MakeTemplate(XElement e, Ctx ctx, Chain chain)
        {
            var content = e.Elements().Where(c => !IsPropertyElement(c)).ToList();
            if (content.Count > 1) throw Error(e, "A DataTemplate has a single root element");
            var outer = ctx.Scope;
            return new DataTemplate(() =>
            {
                if (content.Count == 0) return null;
                var names = new NameScope();
                var tctx = new Ctx(new Scope(names, outer));
                try
                {
                    var obj = Create(content[0], tctx, chain);
                    if (obj is BindableObject bo) NameScope.SetNameScope(bo, names);
                    RunDeferred(tctx);
                    return obj;
                }
                catch (ForwardReference) { throw Error(content[0], "An x:Reference to an element that does not exist is not supported here"); }
            });
        }

        // ---- types
        Type ResolveElementType(XElement e) => ResolveType(e.Name.Namespace, e.Name.LocalName, e, e.Attribute(XName.Get("TypeArguments", XNs)));

        Type ResolveTypeName(string name, XElement e, XObject at)
        {
            name = name.Trim();
            int colon = name.IndexOf(':');
            XNamespace ns = colon < 0 ? e.GetDefaultNamespace() : e.GetNamespaceOfPrefix(name.Substring(0, colon));
            if (ns == null) throw Error(at, $"Undeclared xmlns prefix in '{name}'");
            return ResolveType(ns, name.Substring(colon + 1), at, null);
        }

        Type ResolveType(XNamespace ns, string local, XObject at, XAttribute typeArguments)
        {
            Type[] targs = typeArguments == null ? Type.EmptyTypes
                : typeArguments.Value.Split(',').Select(s => ResolveTypeName(s, typeArguments.Parent, typeArguments)).ToArray();
            var key = ns.NamespaceName + "|" + local + "|" + (localAssembly.FullName) + "|" + string.Join(",", targs.Select(t => t.AssemblyQualifiedName));
            if (TypeCache.TryGetValue(key, out var cached)) return cached;
            var type = LookUp(ns.NamespaceName, local, targs.Length);
            if (type == null) throw Error(at, $"Type {local} not found in xmlns {ns.NamespaceName}");
            if (targs.Length > 0) type = type.MakeGenericType(targs);
            TypeCache[key] = type;
            return type;
        }

        Type LookUp(string ns, string local, int arity)
        {
            var name = arity > 0 ? local + "`" + arity : local;
            // Only these two namespaces of the core assembly are searched for the forms xmlns;
            // Xamarin.Forms maps that xmlns through XmlnsDefinition attributes, which can bring in
            // further namespaces and assemblies.
            if (ns == FormsNs)
                return FormsAssembly.GetType("Xamarin.Forms." + name) ?? FormsAssembly.GetType("Xamarin.Forms.Shapes." + name);
            if (ns == XNs)
            {
                switch (local)
                {
                    case "String": return typeof(string);
                    case "Object": return typeof(object);
                    case "Boolean": return typeof(bool);
                    case "Char": return typeof(char);
                    case "Byte": return typeof(byte);
                    case "Int16": return typeof(short);
                    case "Int32": return typeof(int);
                    case "Int64": return typeof(long);
                    case "Single": return typeof(float);
                    case "Double": return typeof(double);
                    case "Decimal": return typeof(decimal);
                    case "TimeSpan": return typeof(TimeSpan);
                    case "DateTime": return typeof(DateTime);
                    case "Uri": return typeof(Uri);
                    default: return null;
                }
            }
            if (ns.StartsWith("clr-namespace:", StringComparison.Ordinal))
            {
                string clrNs = null, asmName = null;
                foreach (var part in ns.Split(';'))
                {
                    var kv = part.Split(new[] { ':', '=' }, 2);
                    if (kv.Length != 2) continue;
                    if (kv[0].Trim() == "clr-namespace") clrNs = kv[1].Trim();
                    else if (kv[0].Trim() == "assembly") asmName = kv[1].Trim();
                }
                Assembly asm;
                if (string.IsNullOrEmpty(asmName) || asmName == localAssembly.GetName().Name) asm = localAssembly;
                else
                {
                    try { asm = Assembly.Load(new AssemblyName(asmName)); }
                    catch (Exception) { return null; }
                }
                return asm.GetType(string.IsNullOrEmpty(clrNs) ? name : clrNs + "." + name);
            }
            return null;
        }

        // ---- conversions
        static bool CanConvertString(Type t)
        {
            t = Nullable.GetUnderlyingType(t) ?? t;
            return t == typeof(string) || t.IsPrimitive || t.IsEnum || t == typeof(decimal) || t == typeof(TimeSpan) || t == typeof(Uri)
                   || t == typeof(Color) || t == typeof(Thickness) || t == typeof(GridLength) || t == typeof(LayoutOptions)
                   || typeof(ImageSource).IsAssignableFrom(t) || typeof(Geometry).IsAssignableFrom(t) || FindConverter(t) != null;
        }

        // Other converters of the core (Brush, CornerRadius, Keyboard, ...): Xamarin.Forms[.Shapes].<Type>[Type]Converter.
        static readonly ConcurrentDictionary<Type, MethodInfo> Converters = new ConcurrentDictionary<Type, MethodInfo>();

        /// <summary>
        /// Converters are found by naming convention here, Xamarin.Forms or Xamarin.Forms.Shapes
        /// plus the type name (or a base type's name) plus Converter or TypeConverter, rather than
        /// by the TypeConverter attribute Xamarin.Forms reads on the type or property, so a
        /// converter named otherwise is not used.
        /// </summary>
        static MethodInfo FindConverter(Type type) => Converters.GetOrAdd(type, t =>
        {
            for (var x = t; x != null && x != typeof(object); x = x.BaseType)
                foreach (var ns in new[] { "Xamarin.Forms.", "Xamarin.Forms.Shapes." })
                    foreach (var suffix in new[] { "TypeConverter", "Converter" })
                    {
                        var conv = FormsAssembly.GetType(ns + x.Name + suffix);
                        var m = conv?.GetMethod("ConvertFromInvariantString", new[] { typeof(string) });
                        if (m != null && !conv.IsAbstract && conv.GetConstructor(Type.EmptyTypes) != null) return m;
                    }
            return null;
        });

        object ConvertString(string s, Type t, XObject at, string memberName)
        {
            if (t == null || t == typeof(object) || t == typeof(string)) return s;
            try
            {
                var under = Nullable.GetUnderlyingType(t);
                if (under != null) return string.IsNullOrWhiteSpace(s) ? null : ConvertString(s, under, at, memberName);
                s = s.Trim();
                if (t.IsEnum) return Enum.Parse(t, s, true);
                // Named sizes such as Large are accepted only for a member named FontSize;
                // Xamarin.Forms picks FontSizeConverter from the TypeConverter attribute on the
                // property, so any other double property carrying that attribute is parsed here as
                // a plain number.
                if (t == typeof(double) && memberName == "FontSize") return new FontSizeConverter().ConvertFromInvariantString(s);
                if (t == typeof(bool)) return bool.Parse(s);
                if (t.IsPrimitive || t == typeof(decimal)) return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
                if (t == typeof(Color)) return new ColorTypeConverter().ConvertFromInvariantString(s);
                if (t == typeof(Thickness)) return new ThicknessTypeConverter().ConvertFromInvariantString(s);
                if (t == typeof(GridLength)) return new GridLengthTypeConverter().ConvertFromInvariantString(s);
                if (t == typeof(LayoutOptions)) return new LayoutOptionsConverter().ConvertFromInvariantString(s);
                if (typeof(ImageSource).IsAssignableFrom(t)) return new ImageSourceConverter().ConvertFromInvariantString(s);
                if (typeof(Geometry).IsAssignableFrom(t)) return new PathGeometryConverter().ConvertFromInvariantString(s);
                if (t == typeof(Type)) return ResolveTypeName(s, at as XElement ?? at.Parent, at);
                if (t == typeof(TimeSpan)) return TimeSpan.Parse(s, CultureInfo.InvariantCulture);
                if (t == typeof(Uri)) return new Uri(s, UriKind.RelativeOrAbsolute);
                if (t == typeof(Guid)) return Guid.Parse(s);
                var converter = FindConverter(t);
                if (converter != null) return converter.Invoke(Activator.CreateInstance(converter.ReflectedType), new object[] { s });
                var implicitOp = t.GetMethods(BindingFlags.Public | BindingFlags.Static)
                                  .FirstOrDefault(mi => mi.Name == "op_Implicit" && mi.ReturnType == t && mi.GetParameters()[0].ParameterType == typeof(string));
                if (implicitOp != null) return implicitOp.Invoke(null, new object[] { s });
            }
            catch (Exception ex) when (!(ex is XamlParseException)) { throw Error(at, $"Cannot convert \"{s}\" into {t.Name}: {Unwrap(ex).Message}", ex); }
            throw Error(at, $"Cannot convert \"{s}\" into {t.FullName}");
        }

        object Coerce(object value, Type t, XObject at, string memberName)
        {
            if (value == null || t == null || t.IsInstanceOfType(value)) return value;
            if (value is string s) return ConvertString(s, t, at, memberName);
            var target = Nullable.GetUnderlyingType(t) ?? t;
            if (target.IsInstanceOfType(value)) return value;
            var op = value.GetType().GetMethods(BindingFlags.Public | BindingFlags.Static).Concat(target.GetMethods(BindingFlags.Public | BindingFlags.Static))
                          .FirstOrDefault(mi => (mi.Name == "op_Implicit" || mi.Name == "op_Explicit") && target.IsAssignableFrom(mi.ReturnType)
                                                && mi.GetParameters()[0].ParameterType.IsInstanceOfType(value));
            if (op != null) return op.Invoke(null, new[] { value });
            if (value is IConvertible && (target.IsPrimitive || target == typeof(decimal) || target.IsEnum))
                return target.IsEnum ? Enum.ToObject(target, value) : Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
            throw Error(at, $"Cannot assign a {value.GetType().FullName} to {memberName ?? "a value"} of type {t.FullName}");
        }

        // ---- errors
        XamlParseException Error(XObject at, string message, Exception inner = null)
        {
            var li = (IXmlLineInfo)at;
            return new XamlParseException(message, file, li?.LineNumber ?? 0, li?.LinePosition ?? 0, inner == null ? null : Unwrap(inner));
        }

        static Exception Unwrap(Exception ex)
        {
            while (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
            return ex;
        }
    }
}
