// Stand-in for Xamarin.Forms.Xaml's markup-extension syntax reader: turns "{Binding Name, Mode=TwoWay}",
// "{StaticResource Key}", "{Binding X, Source={x:Reference List}}", "StringFormat='{}{0:F1}'" into a small tree
// that XamlLoader evaluates.
using System;
using System.Collections.Generic;
using System.Text;

namespace Xamarin.Forms.Xaml
{
    internal sealed class MarkupNode
    {
        public string Name;                                      // as written, e.g. "x:Static", "Binding"
        public readonly List<KeyValuePair<string, object>> Args = new List<KeyValuePair<string, object>>(); // key null = positional; value string or MarkupNode

        /// <summary>
        /// Drops the namespace prefix and any "Extension" suffix, so "x:StaticExtension" gives
        /// "Static" ("StaticExtension" after the colon, minus the suffix) and "local:Static" gives
        /// the same. Xamarin's loader instead maps the prefix to an XML namespace and looks the
        /// type up there.
        /// </summary>
        public string LocalName
        {
            get
            {
                var n = Name.Substring(Name.IndexOf(':') + 1);
                return n.EndsWith("Extension", StringComparison.Ordinal) ? n.Substring(0, n.Length - "Extension".Length) : n;
            }
        }
    }

    internal static class MarkupParser
    {
        // True when the attribute value is a markup extension. "{}rest" is the escape for the literal "rest".
        public static bool IsMarkup(string value, out string literal)
        {
            literal = value;
            if (value == null) return false;
            var t = value.TrimStart();
            if (t.StartsWith("{}", StringComparison.Ordinal)) { literal = t.Substring(2); return false; }
            return t.StartsWith("{", StringComparison.Ordinal);
        }

        public static MarkupNode Parse(string text)
        {
            int pos = 0;
            var s = text.Trim();
            var node = ParseNode(s, ref pos);
            SkipWs(s, ref pos);
            if (pos != s.Length) throw new FormatException($"Unexpected text after markup extension: '{s.Substring(pos)}'");
            return node;
        }

        static MarkupNode ParseNode(string s, ref int pos)
        {
            Expect(s, ref pos, '{');
            SkipWs(s, ref pos);
            int start = pos;
            while (pos < s.Length && !char.IsWhiteSpace(s[pos]) && s[pos] != '}' && s[pos] != ',') pos++;
            var node = new MarkupNode { Name = s.Substring(start, pos - start) };
            if (node.Name.Length == 0) throw new FormatException($"Markup extension without a name in '{s}'");
            SkipWs(s, ref pos);
            bool first = true;
            while (true)
            {
                SkipWs(s, ref pos);
                if (pos >= s.Length) throw new FormatException($"Missing '}}' in '{s}'");
                if (s[pos] == '}') { pos++; return node; }
                if (!first) { Expect(s, ref pos, ','); SkipWs(s, ref pos); }
                first = false;
                if (s[pos] == '{' || s[pos] == '\'' || s[pos] == '"')
                {
                    node.Args.Add(new KeyValuePair<string, object>(null, ParseValue(s, ref pos)));
                    continue;
                }
                var token = ReadRaw(s, ref pos, stopAtEquals: true);
                if (pos < s.Length && s[pos] == '=')
                {
                    pos++;
                    SkipWs(s, ref pos);
                    node.Args.Add(new KeyValuePair<string, object>(token.Trim(), ParseValue(s, ref pos)));
                }
                else node.Args.Add(new KeyValuePair<string, object>(null, Unescape(token.Trim())));
            }
        }

        // A value: a quoted literal, a "{}"-escaped literal, a nested extension, or raw text up to ',' / '}'.
        static object ParseValue(string s, ref int pos)
        {
            if (pos >= s.Length) return "";
            char c = s[pos];
            if (c == '\'' || c == '"')
            {
                pos++;
                var sb = new StringBuilder();
                while (pos < s.Length && s[pos] != c)
                {
                    if (s[pos] == '\\' && pos + 1 < s.Length) pos++;
                    sb.Append(s[pos++]);
                }
                Expect(s, ref pos, c);
                var q = sb.ToString();
                return q.StartsWith("{}", StringComparison.Ordinal) ? q.Substring(2) : q;
            }
            if (c == '{' && (pos + 1 >= s.Length || s[pos + 1] != '}')) return ParseNode(s, ref pos);
            var raw = ReadRaw(s, ref pos, stopAtEquals: false).Trim();
            return raw.StartsWith("{}", StringComparison.Ordinal) ? raw.Substring(2) : Unescape(raw);
        }

        static string ReadRaw(string s, ref int pos, bool stopAtEquals)
        {
            int depth = 0, start = pos;
            while (pos < s.Length)
            {
                char c = s[pos];
                if (c == '\\' && pos + 1 < s.Length) { pos += 2; continue; }
                if (c == '{') depth++;
                else if (c == '}') { if (depth == 0) break; depth--; }
                else if (depth == 0 && (c == ',' || (stopAtEquals && c == '='))) break;
                pos++;
            }
            return s.Substring(start, pos - start);
        }

        static string Unescape(string v)
        {
            if (v.IndexOf('\\') < 0) return v;
            var sb = new StringBuilder();
            for (int i = 0; i < v.Length; i++)
            {
                if (v[i] == '\\' && i + 1 < v.Length) i++;
                sb.Append(v[i]);
            }
            return sb.ToString();
        }

        static void SkipWs(string s, ref int pos) { while (pos < s.Length && char.IsWhiteSpace(s[pos])) pos++; }

        static void Expect(string s, ref int pos, char c)
        {
            if (pos >= s.Length || s[pos] != c) throw new FormatException($"Expected '{c}' at {pos} in '{s}'");
            pos++;
        }
    }
}
