// Stand-in for Xamarin.Forms (part 3: Application, pages, their lifecycle, alerts and action sheets, toolbar items).
// Written from the app's calls and the behaviour it relies on, not from Xamarin's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Xamarin.Forms
{
    public class Application : Element
    {
        static Application s_current;
        Page _mainPage;
        volatile bool _started;

        public Application() { Current = this; }

        public static Application Current { get => Volatile.Read(ref s_current); set => Volatile.Write(ref s_current, value); }

        public Page MainPage
        {
            get => _mainPage;
            // This stub accepts a null MainPage and only unparents the old page. Xamarin.Forms
            // throws ArgumentNullException when MainPage is set to null.
            set
            {
                var old = _mainPage;
                if (ReferenceEquals(old, value)) return;
                _mainPage = value;
                if (value != null) value.Parent = this;
                if (_started)
                    UiThread.Run(() => { old?.SendDisappearing(); value?.SendAppearing(); });
                if (old != null && ReferenceEquals(old.Parent, this)) old.Parent = null;
                OnPropertyChanged();
            }
        }

        public ResourceDictionary Resources { get => GetResources(); set => SetResources(value); }

        protected override IEnumerable<Element> GetLogicalChildren()
        {
            if (MainPage != null) yield return MainPage;
        }

        protected virtual void OnStart() { }
        protected virtual void OnSleep() { }
        protected virtual void OnResume() { }

        // Host side: what the platform calls.
        public void SendStart() => UiThread.Run(() =>
        {
            _started = true;
            MainPage?.SendAppearing();
            OnStart();
        });

        public void SendSleep() => UiThread.Run(OnSleep);
        public void SendResume() => UiThread.Run(OnResume);
    }

    public class Page : VisualElement
    {
        public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(Page), null);
        public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(Page), default(Thickness));

        bool _appeared, _sized;
        IList<ToolbarItem> _toolbarItems;

        public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
        public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }
        public IList<ToolbarItem> ToolbarItems => _toolbarItems ?? (_toolbarItems = ElementCollection<ToolbarItem>.Parenting(this));

        public event EventHandler Appearing;
        public event EventHandler Disappearing;

        internal bool IsAppeared => _appeared;
        internal NavigationPage HostNavigation { get; set; }   // the NavigationPage it was last pushed on

        protected virtual void OnAppearing() { }
        protected virtual void OnDisappearing() { }
        protected virtual bool OnBackButtonPressed() => false;

        protected override IEnumerable<Element> GetLogicalChildren()
        {
            var titleView = NavigationPage.GetTitleView(this);
            if (titleView != null) yield return titleView;
        }

        public void SendAppearing() => UiThread.Run(() =>
        {
            if (_appeared) return;
            _appeared = true;
            if (!_sized) { _sized = true; AllocateSize(Screen.Width, Screen.Height); }
            OnAppearing();
            Appearing?.Invoke(this, EventArgs.Empty);
            OnChildrenAppearing();
            if (_appeared && !(this is NavigationPage)) Screen.PrintAppeared(this);
        });

        public void SendDisappearing() => UiThread.Run(() =>
        {
            if (!_appeared) return;
            _appeared = false;
            OnChildrenDisappearing();
            OnDisappearing();
            Disappearing?.Invoke(this, EventArgs.Empty);
        });

        internal virtual void OnChildrenAppearing() { }
        internal virtual void OnChildrenDisappearing() { }

        // The hardware back button: the page may cancel it; otherwise its NavigationPage goes back.
        public bool SendBackButtonPressed() => UiThread.Run(() =>
        {
            if (OnBackButtonPressed()) return true;
            if (Parent is NavigationPage nav && ReferenceEquals(nav.CurrentPage, this) && nav.NavigationStack.Count > 1)
            {
                nav.PopAsync();
                return true;
            }
            return false;
        });

        /// <summary>
        /// This stub prints the alert to the console and waits for a line on standard input, where
        /// Xamarin.Forms shows a platform dialog. The input is trimmed and compared without regard
        /// to case: y, yes or the accept text gives true, and any other line or end of input gives
        /// false. For example, with accept OK, typing ok returns true.
        /// </summary>
        public async Task<bool> DisplayAlert(string title, string message, string accept, string cancel)
        {
            var sb = new StringBuilder();
            sb.Append("[alert] ").Append(title);
            if (!string.IsNullOrEmpty(message)) sb.AppendLine().Append(message);
            sb.AppendLine().Append($"[{accept}] [{cancel}]");
            Console.Out.WriteLine(sb.ToString());
            var line = (await ConsolePrompt.ReadLineAsync().ConfigureAwait(false))?.Trim();
            bool result = line != null && (line.Equals("y", StringComparison.OrdinalIgnoreCase) || line.Equals("yes", StringComparison.OrdinalIgnoreCase)
                                           || (accept != null && line.Equals(accept.Trim(), StringComparison.OrdinalIgnoreCase)));
            Console.Out.WriteLine($"[alert] -> {(result ? accept : cancel)}");
            return result;
        }

        /// <summary>
        /// This stub prints the sheet to the console and reads a line from standard input, where
        /// Xamarin.Forms shows a platform sheet. Button text is tried first, then a 1-based number,
        /// then the destruction text. Anything else, or end of input, returns cancel. For example,
        /// with buttons Edit and Delete, typing 2 returns Delete.
        /// </summary>
        public async Task<string> DisplayActionSheet(string title, string cancel, string destruction, params string[] buttons)
        {
            buttons = buttons ?? new string[0];
            var sb = new StringBuilder();
            sb.Append("[action sheet] ").Append(title);
            for (int i = 0; i < buttons.Length; i++) sb.AppendLine().Append($"  {i + 1}. {buttons[i]}");
            if (destruction != null) sb.AppendLine().Append($"  [{destruction}]");
            if (cancel != null) sb.AppendLine().Append($"  [{cancel}]");
            Console.Out.WriteLine(sb.ToString());
            var line = (await ConsolePrompt.ReadLineAsync().ConfigureAwait(false))?.Trim();
            string result = cancel;
            if (line != null)
            {
                var byText = buttons.FirstOrDefault(b => b != null && b.Trim().Equals(line, StringComparison.OrdinalIgnoreCase));
                if (byText != null) result = byText;
                else if (int.TryParse(line, out var n) && n >= 1 && n <= buttons.Length) result = buttons[n - 1];
                else if (destruction != null && destruction.Trim().Equals(line, StringComparison.OrdinalIgnoreCase)) result = destruction;
            }
            Console.Out.WriteLine($"[action sheet] -> {result}");
            return result;
        }
    }

    static class ConsolePrompt
    {
        static readonly object Gate = new object();
        public static Task<string> ReadLineAsync() => Task.Run(() => { lock (Gate) return Console.In.ReadLine(); });
    }

    [ContentProperty(nameof(Content))]
    public class ContentPage : Page
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(ContentPage), null,
            propertyChanged: (b, o, n) => Reparent((Element)b, o as Element, n as Element));

        public View Content { get => (View)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }

        protected override IEnumerable<Element> GetLogicalChildren() => base.GetLogicalChildren().Concat(new Element[] { Content });

        internal static void Reparent(Element owner, Element oldChild, Element newChild)
        {
            if (oldChild != null && ReferenceEquals(oldChild.Parent, owner)) oldChild.Parent = null;
            if (newChild != null) newChild.Parent = owner;
        }
    }

    public class MenuItem : Element
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(MenuItem), null);
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(MenuItem), null);
        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(MenuItem), null);
        public static readonly BindableProperty IconImageSourceProperty = BindableProperty.Create(nameof(IconImageSource), typeof(ImageSource), typeof(MenuItem), null);

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
        public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }
        public ImageSource IconImageSource { get => (ImageSource)GetValue(IconImageSourceProperty); set => SetValue(IconImageSourceProperty, value); }

        public event EventHandler Clicked;

        // Host side: the user taps the item.
        public void Activate() => UiThread.Run(() =>
        {
            var cmd = Command;
            if (cmd != null && cmd.CanExecute(CommandParameter)) cmd.Execute(CommandParameter);
            Clicked?.Invoke(this, EventArgs.Empty);
        });
    }

    public class ToolbarItem : MenuItem
    {
    }
}
