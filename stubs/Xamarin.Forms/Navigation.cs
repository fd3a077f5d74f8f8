// Stand-in for Xamarin.Forms (part 4: INavigation and NavigationPage with a real page stack).
// Written from the app's calls and the behaviour it relies on, not from Xamarin's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    public interface INavigation
    {
        IReadOnlyList<Page> NavigationStack { get; }
        Task PushAsync(Page page);
        Task PushAsync(Page page, bool animated);
        Task<Page> PopAsync();
        Task<Page> PopAsync(bool animated);
        Task PopToRootAsync();
        Task PopToRootAsync(bool animated);
        void RemovePage(Page page);
    }

    // An element's Navigation: routes to the NavigationPage that holds it (or last held it, for a popped page).
    sealed class NavigationProxy : INavigation
    {
        readonly Element _owner;
        public NavigationProxy(Element owner) { _owner = owner; }

        NavigationPage Find()
        {
            for (var e = _owner; e != null; e = e.Parent)
            {
                if (e is NavigationPage nav) return nav;
                if (e is Page p && p.Parent == null && p.HostNavigation != null) return p.HostNavigation;
            }
            return null;
        }

        NavigationPage Require()
            => Find() ?? throw new InvalidOperationException("PushAsync is not supported globally on Android, please use a NavigationPage.");

        public IReadOnlyList<Page> NavigationStack => Find()?.NavigationStack ?? new List<Page>().AsReadOnly();
        public Task PushAsync(Page page) => PushAsync(page, true);
        public Task PushAsync(Page page, bool animated) { var n = Find(); return n != null ? n.PushAsync(page, animated) : Task.FromException(Missing()); }
        public Task<Page> PopAsync() => PopAsync(true);
        public Task<Page> PopAsync(bool animated) { var n = Find(); return n != null ? n.PopAsync(animated) : Task.FromException<Page>(Missing()); }
        public Task PopToRootAsync() => PopToRootAsync(true);
        public Task PopToRootAsync(bool animated) { var n = Find(); return n != null ? n.PopToRootAsync(animated) : Task.FromException(Missing()); }
        public void RemovePage(Page page) => Require().RemovePage(page);

        static Exception Missing() => new InvalidOperationException("PushAsync is not supported globally on Android, please use a NavigationPage.");
    }

    public class NavigationPage : Page
    {
        public static readonly BindableProperty HasBackButtonProperty = BindableProperty.CreateAttached("HasBackButton", typeof(bool), typeof(NavigationPage), true);
        public static readonly BindableProperty BackButtonTitleProperty = BindableProperty.CreateAttached("BackButtonTitle", typeof(string), typeof(NavigationPage), null);
        public static readonly BindableProperty HasNavigationBarProperty = BindableProperty.CreateAttached("HasNavigationBar", typeof(bool), typeof(NavigationPage), true);
        public static readonly BindableProperty TitleViewProperty = BindableProperty.CreateAttached("TitleView", typeof(View), typeof(NavigationPage), null,
            propertyChanged: (b, o, n) => { if (b is Element owner) ContentPage.Reparent(owner, o as Element, n as Element); });
        public static readonly BindableProperty BarBackgroundColorProperty = BindableProperty.Create(nameof(BarBackgroundColor), typeof(Color), typeof(NavigationPage), Color.Default);
        public static readonly BindableProperty BarTextColorProperty = BindableProperty.Create(nameof(BarTextColor), typeof(Color), typeof(NavigationPage), Color.Default);

        public static bool GetHasBackButton(BindableObject page) => (bool)page.GetValue(HasBackButtonProperty);
        public static void SetHasBackButton(BindableObject page, bool value) => page.SetValue(HasBackButtonProperty, value);
        public static string GetBackButtonTitle(BindableObject page) => (string)page.GetValue(BackButtonTitleProperty);
        public static void SetBackButtonTitle(BindableObject page, string value) => page.SetValue(BackButtonTitleProperty, value);
        public static bool GetHasNavigationBar(BindableObject page) => (bool)page.GetValue(HasNavigationBarProperty);
        public static void SetHasNavigationBar(BindableObject page, bool value) => page.SetValue(HasNavigationBarProperty, value);
        public static View GetTitleView(BindableObject bindable) => (View)bindable.GetValue(TitleViewProperty);
        public static void SetTitleView(BindableObject bindable, View value) => bindable.SetValue(TitleViewProperty, value);

        readonly List<Page> _stack = new List<Page>();

        public NavigationPage() { }

        public NavigationPage(Page root)
        {
            if (root == null) throw new ArgumentNullException(nameof(root));
            lock (_stack) _stack.Add(root);
            root.HostNavigation = this;
            root.Parent = this;
        }

        public Color BarBackgroundColor { get => (Color)GetValue(BarBackgroundColorProperty); set => SetValue(BarBackgroundColorProperty, value); }
        public Color BarTextColor { get => (Color)GetValue(BarTextColorProperty); set => SetValue(BarTextColorProperty, value); }

        public Page CurrentPage { get { lock (_stack) return _stack.LastOrDefault(); } }
        public Page RootPage { get { lock (_stack) return _stack.FirstOrDefault(); } }
        public IReadOnlyList<Page> NavigationStack { get { lock (_stack) return _stack.ToList().AsReadOnly(); } }

        protected override IEnumerable<Element> GetLogicalChildren() => base.GetLogicalChildren().Concat(NavigationStack);

        internal override void OnChildrenAppearing() => CurrentPage?.SendAppearing();
        internal override void OnChildrenDisappearing() => CurrentPage?.SendDisappearing();

        protected override bool OnBackButtonPressed() => CurrentPage?.SendBackButtonPressed() ?? false;

        public Task PushAsync(Page page) => PushAsync(page, true);

        /// <summary>
        /// The animated argument is ignored here, and also by PopAsync and PopToRootAsync, so every
        /// push and pop happens at once. In Xamarin.Forms, this argument chooses whether the
        /// platform animates the transition.
        /// </summary>
        public Task PushAsync(Page page, bool animated) => UiThread.InvokeAsync(() =>
        {
            if (page == null) throw new ArgumentNullException(nameof(page));
            Page previous;
            lock (_stack)
            {
                if (_stack.Contains(page)) throw new InvalidOperationException("Page must not already be in the navigation stack.");
                previous = _stack.LastOrDefault();
                _stack.Add(page);
            }
            page.HostNavigation = this;
            page.Parent = this;
            OnPropertyChanged(nameof(CurrentPage));
            if (IsAppeared)
            {
                previous?.SendDisappearing();
                page.SendAppearing();
            }
        });

        public Task<Page> PopAsync() => PopAsync(true);

        public Task<Page> PopAsync(bool animated) => UiThread.InvokeAsync(() =>
        {
            Page popped, top;
            lock (_stack)
            {
                if (_stack.Count <= 1) return null;
                popped = _stack[_stack.Count - 1];
                _stack.RemoveAt(_stack.Count - 1);
                top = _stack[_stack.Count - 1];
            }
            OnPropertyChanged(nameof(CurrentPage));
            if (IsAppeared)
            {
                popped.SendDisappearing();
                top.SendAppearing();
            }
            if (ReferenceEquals(popped.Parent, this)) popped.Parent = null;
            return popped;
        });

        public Task PopToRootAsync() => PopToRootAsync(true);

        public Task PopToRootAsync(bool animated) => UiThread.InvokeAsync(() =>
        {
            Page top, root;
            List<Page> removed;
            lock (_stack)
            {
                if (_stack.Count <= 1) return;
                top = _stack[_stack.Count - 1];
                root = _stack[0];
                removed = _stack.Skip(1).ToList();
                _stack.RemoveRange(1, _stack.Count - 1);
            }
            OnPropertyChanged(nameof(CurrentPage));
            if (IsAppeared)
            {
                top.SendDisappearing();
                root.SendAppearing();
            }
            foreach (var p in removed) if (ReferenceEquals(p.Parent, this)) p.Parent = null;
        });

        public void RemovePage(Page page) => UiThread.Run(() =>
        {
            if (page == null) throw new ArgumentNullException(nameof(page));
            bool isCurrent;
            lock (_stack)
            {
                if (!_stack.Contains(page)) throw new ArgumentException("Page to remove must be contained on this Navigation Page", nameof(page));
                if (_stack.Count == 1) throw new InvalidOperationException("Cannot remove root page when it is also the currently displayed page.");
                isCurrent = ReferenceEquals(_stack[_stack.Count - 1], page);
                if (!isCurrent) _stack.Remove(page);
            }
            if (isCurrent) { PopAsync(false); return; }
            if (ReferenceEquals(page.Parent, this)) page.Parent = null;
        });
    }
}
