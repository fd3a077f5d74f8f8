// Stand-in for the Xamarin.Forms renderer (part 13): there is no display, so the page the user sees is written as text.
// Not a Xamarin.Forms type: it belongs to this stand-in. Written for the app's tests and runs, not from Xamarin's code.
//
// Format: first line "== <PageTypeName> ==", then one line per visible element that shows something, in tree order
// (walked through LogicalChildren, the page's TitleView first):
//   Label        its text (spans joined, TextTransform applied, line breaks as spaces)
//   Button       [<text>]
//   Entry        <text>_   or <placeholder> in angle brackets when empty (just _ without either)
//   Switch       (on) / (off)
//   Slider       its value
//   ListView     one line per item: "- " and the texts of the item's cell joined by " | "
//   TextCell     its text and detail
// Elements that are invisible (IsVisible false, Opacity 0 or scaled to nothing, on them or an ancestor) are skipped, with what they hold.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Xamarin.Forms
{
    public static class Screen
    {
        internal const double Width = 400, Height = 800;

        // The page the user sees: the application's main page, through NavigationPage.CurrentPage.
        public static Page Current
        {
            get
            {
                var page = Application.Current?.MainPage;
                while (page is NavigationPage nav && nav.CurrentPage != null) page = nav.CurrentPage;
                return page;
            }
        }

        public static string Render() => Render(Current);

        public static string Render(Page page)
        {
            while (page is NavigationPage nav && nav.CurrentPage != null) page = nav.CurrentPage;
            if (page == null) return "== (no page) ==";
            var lines = new List<string> { $"== {page.GetType().Name} ==" };
            foreach (var child in page.LogicalChildren) Walk(child, lines.Add);
            return string.Join(Environment.NewLine, lines);
        }

        internal static void PrintAppeared(Page page) => Console.Out.WriteLine(Render(page));

        static void Walk(Element e, Action<string> emit)
        {
            if (e is VisualElement ve && (!ve.IsVisible || ve.Opacity == 0 || ve.Scale == 0 || ve.ScaleX == 0 || ve.ScaleY == 0)) return;
            foreach (var text in TextsOf(e)) emit(text);
            if (e is ListView list)
            {
                foreach (var cell in list.TemplatedItems)
                {
                    var parts = new List<string>();
                    Walk(cell, parts.Add);
                    emit(("- " + string.Join(" | ", parts)).TrimEnd());
                }
                return;
            }
            foreach (var child in e.LogicalChildren) Walk(child, emit);
        }

        static IEnumerable<string> TextsOf(Element e)
        {
            switch (e)
            {
                case Label label:
                    var text = OneLine(label.DisplayText);
                    if (!string.IsNullOrEmpty(text)) yield return text;
                    break;
                case Button button:
                    yield return "[" + OneLine(TextTransforms.Apply(button.Text, button.TextTransform)) + "]";
                    break;
                case Entry entry:
                    var typed = entry.Text;
                    if (!string.IsNullOrEmpty(typed)) yield return (entry.IsPassword ? new string('*', typed.Length) : OneLine(typed)) + "_";
                    else if (!string.IsNullOrEmpty(entry.Placeholder)) yield return "<" + OneLine(entry.Placeholder) + ">";
                    else yield return "_";
                    break;
                case Switch sw:
                    yield return sw.IsToggled ? "(on)" : "(off)";
                    break;
                case Slider slider:
                    yield return slider.Value.ToString("0.###", CultureInfo.InvariantCulture);
                    break;
                case TextCell cell:
                    if (!string.IsNullOrEmpty(cell.Text)) yield return OneLine(cell.Text);
                    if (!string.IsNullOrEmpty(cell.Detail)) yield return OneLine(cell.Detail);
                    break;
            }
        }

        static string OneLine(string s) => s?.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');
    }
}
