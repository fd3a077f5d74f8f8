/*
 * Builds the application settings tab in code as a Xamarin.Forms view tree and returns its outer
 * grid. LoadDataTemplate assembles a scrolling content grid with brightness controls, which are
 * visible only on Android, then day and night mode buttons, unit buttons and three reset buttons,
 * using the small factory helpers below. Styles, colours, geometries and converters come from
 * FindResource, which checks the parentValues elements in order before the application resources.
 * Taps on brightness, mode and unit controls go to handlers on the root page, while the reset
 * buttons bind commands. Both root and parentValues must be assigned before LoadDataTemplate runs.
 */
using System.IO;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using EBike.Services;
using EBike.Controls;
using Xamarin.Essentials;
using Plugin.Settings;

namespace EBike.Pages
{
    public partial class SettingsPage : BasePage
    {
        private sealed partial class ApplicationTabTemplate
        {
            /// <summary>
            /// Owning page whose event handlers are attached to the controls, so it must be set
            /// before LoadDataTemplate or the first handler hookup throws.
            /// </summary>
            internal SettingsPage root;
            /// <summary>
            /// Elements searched in array order by FindResource, so the first one that defines a
            /// key wins; it must be non-null because FindResource enumerates it directly.
            /// </summary>
            internal object[] parentValues;

            /// <summary>
            /// Each call builds a fresh tree with its own name scope. No Source is set on any
            /// binding, so every binding path resolves against the BindingContext the elements
            /// inherit once the tree is attached.
            /// </summary>
            internal object LoadDataTemplate()
            {
                // Unboxing to Color requires the key to resolve, because a null resource cannot be
                // cast to the struct.
                var pageGrid = new Grid
                {
                    BackgroundColor = (Color)FindResource("BaseBackGroundColor")
                };
                // The name scope is attached to the outer grid so that names registered here are
                // looked up from this tree and not from the page's own scope.
                var nameScope = new Xamarin.Forms.Internals.NameScope();
                Xamarin.Forms.Internals.NameScope.SetNameScope(pageGrid, nameScope);
                RegisterName(nameScope, "ApplicattionPage", pageGrid);

                // The scroll view fills the star row. The two Auto rows hold nothing, so they
                // measure to zero height.
                pageGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
                pageGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                pageGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                pageGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                pageGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                pageGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

                var scrollView = new ScrollView
                {
                    BackgroundColor = (Color)FindResource("BaseBackGroundColor")
                };
                // Spanning all three equal star columns lets the scroll view take the full width.
                Grid.SetRow(scrollView, 0);
                Grid.SetColumn(scrollView, 0);
                Grid.SetColumnSpan(scrollView, 3);

                var contentGrid = new Grid();
                // Rows 1 and 2 are zero-height and receive no children, so the visible content
                // starts after the 5-unit top gap in row 0. Row 8 is a fixed 20-unit gap between
                // the unit buttons and the reset buttons.
                var rowHeights = new[]
                {
                    new GridLength(5), new GridLength(0), new GridLength(0),
                    GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto,
                    new GridLength(20),
                    GridLength.Auto, GridLength.Auto, GridLength.Auto
                };
                foreach (var height in rowHeights)
                    contentGrid.RowDefinitions.Add(new RowDefinition { Height = height });
                // The outer columns are thin gutters. For a 420-wide grid the stars total 2.1, so
                // each gutter is 420 × 0.05 / 2.1 = 10 and each middle column is 200.
                contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.05, GridUnitType.Star) });
                contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.05, GridUnitType.Star) });

                // Computed once, it drives the visibility of all three brightness rows, so on
                // other platforms those rows are hidden and collapse.
                bool isAndroid = Device.RuntimePlatform == Device.Android;

                // Backlight
                var backlightLabel = new Label
                {
                    Text = EBike.Resources.App_BacklightIntensity,
                    Style = (Style)FindResource("BaselabelStyleSmall"),
                    VerticalOptions = LayoutOptions.Center,
                    IsVisible = isAndroid
                };
                PlaceInRow(backlightLabel, 3);
                contentGrid.Children.Add(backlightLabel);

                var brightnessLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    IsVisible = isAndroid
                };
                PlaceInRow(brightnessLayout, 4);
                // With a maximum of 255 the slider covers the range 0 to 255.
                var brightnessSlider = new Slider { Maximum = 255, HorizontalOptions = LayoutOptions.FillAndExpand };
                // The OneWay binding only pushes ProgressBrightness into the slider. Drags reach
                // the page solely through the ValueChanged handler below.
                brightnessSlider.SetBinding(Slider.ValueProperty, new Binding("ProgressBrightness", BindingMode.OneWay));
                brightnessSlider.ValueChanged += root.Brightness_ValueChanged;
                var autoSwitch = new Switch { VerticalOptions = LayoutOptions.Center };
                // The TwoWay binding writes IsAuto back to the context, and the Toggled handler
                // also runs on every change, including changes caused by the binding.
                autoSwitch.SetBinding(Switch.IsToggledProperty, new Binding("IsAuto", BindingMode.TwoWay));
                autoSwitch.Toggled += root.SwitchMode_ValueChanged;
                brightnessLayout.Children.Add(brightnessSlider);
                brightnessLayout.Children.Add(autoSwitch);
                contentGrid.Children.Add(brightnessLayout);

                var modeLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.Center,
                    HeightRequest = 60,
                    IsVisible = isAndroid
                };
                PlaceInRow(modeLayout, 5);

                var moonIcon = CreateIcon("UltraLigthPathColor", "MoonPath");
                // The same property and converter drive the icon fill, the caption colour and the
                // frame background, so all three switch together when setNigthMode changes.
                moonIcon.SetBinding(Xamarin.Forms.Shapes.Shape.FillProperty, CreateBinding("setNigthMode", "BoolValueToFrameForeground"));
                var nightLabel = CreateCaption(EBike.Resources.App_NightMode);
                nightLabel.SetBinding(Label.TextColorProperty, CreateBinding("setNigthMode", "BoolValueToFrameForeground"));
                // A default Thickness gives zero margin, so the fixed 190 width, not padding,
                // sizes the mode buttons.
                var nightButton = CreateFrameButton(CreateButtonContent(default(Thickness), moonIcon, nightLabel));
                nightButton.WidthRequest = 190;
                nightButton.SetBinding(VisualElement.BackgroundProperty, CreateBinding("setNigthMode", "BoolValueToFrameBackround"));
                var nightTap = new TapGestureRecognizer();
                nightTap.Tapped += root.TapGestureRecognizer_Tapped_Nigth;
                nightButton.GestureRecognizers.Add(nightTap);
                modeLayout.Children.Add(nightButton);

                var sunIcon = CreateIcon("UltraLigthPathColor", "SunPath");
                // The sun icon binds both fill and stroke, while the moon icon binds only fill.
                sunIcon.SetBinding(Xamarin.Forms.Shapes.Shape.FillProperty, CreateBinding("setDayMode", "BoolValueToFrameForeground"));
                sunIcon.SetBinding(Xamarin.Forms.Shapes.Shape.StrokeProperty, CreateBinding("setDayMode", "BoolValueToFrameForeground"));
                var dayLabel = CreateCaption(EBike.Resources.App_DayMode);
                dayLabel.SetBinding(Label.TextColorProperty, CreateBinding("setDayMode", "BoolValueToFrameForeground"));
                var dayButton = CreateFrameButton(CreateButtonContent(default(Thickness), sunIcon, dayLabel));
                dayButton.WidthRequest = 190;
                dayButton.SetBinding(VisualElement.BackgroundProperty, CreateBinding("setDayMode", "BoolValueToFrameBackround"));
                // This recognizer is wired to the same root handler as the night button.
                var dayTap = new TapGestureRecognizer();
                dayTap.Tapped += root.TapGestureRecognizer_Tapped_Nigth;
                dayButton.GestureRecognizers.Add(dayTap);
                modeLayout.Children.Add(dayButton);

                contentGrid.Children.Add(modeLayout);

                // Units
                var unitLabel = new Label
                {
                    Text = EBike.Resources.App_UnitFormat,
                    Style = (Style)FindResource("BaselabelStyleSmall"),
                    VerticalOptions = LayoutOptions.Center,
                    Margin = new Thickness(0, 20, 0, 0)
                };
                PlaceInRow(unitLabel, 6);
                contentGrid.Children.Add(unitLabel);

                var unitLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.Start,
                    HeightRequest = 60
                };
                PlaceInRow(unitLayout, 7);

                var metricLabel = CreateCaption(EBike.Resources.Unit_metric);
                metricLabel.TextTransform = TextTransform.Uppercase;
                // The metric button's colours follow setUnitsInvers, while the imperial button's
                // colours follow setUnits.
                metricLabel.SetBinding(Label.TextColorProperty, CreateBinding("setUnitsInvers", "BoolValueToFrameForeground"));
                var metricButton = CreateFrameButton(CreateButtonContent(new Thickness(20, 0), metricLabel));
                metricButton.SetBinding(VisualElement.BackgroundProperty, CreateBinding("setUnitsInvers", "BoolValueToFrameBackround"));
                var metricTap = new TapGestureRecognizer();
                metricTap.Tapped += root.TapGestureRecognizer_Tapped_Unit;
                metricButton.GestureRecognizers.Add(metricTap);
                // Only the metric frame and its label are registered, so these are the only unit
                // controls that can be found by name in this scope.
                RegisterName(nameScope, "btMetric", metricButton);
                RegisterName(nameScope, "lbMetric", metricLabel);
                unitLayout.Children.Add(metricButton);

                var imperialLabel = CreateCaption(EBike.Resources.Unit_Imperial);
                imperialLabel.SetBinding(Label.TextColorProperty, CreateBinding("setUnits", "BoolValueToFrameForeground"));
                var imperialButton = CreateFrameButton(CreateButtonContent(new Thickness(20, 0), imperialLabel));
                imperialButton.SetBinding(VisualElement.BackgroundProperty, CreateBinding("setUnits", "BoolValueToFrameBackround"));
                var imperialTap = new TapGestureRecognizer();
                imperialTap.Tapped += root.TapGestureRecognizer_Tapped_Unit;
                imperialButton.GestureRecognizers.Add(imperialTap);
                unitLayout.Children.Add(imperialButton);

                contentGrid.Children.Add(unitLayout);

                // Resets
                var resetDistanceLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.Start,
                    HeightRequest = 60
                };
                // Rows 9 to 11 each hold one reset button inside its own 60-high stack.
                PlaceInRow(resetDistanceLayout, 9);
                resetDistanceLayout.Children.Add(CreateResetButton(EBike.Resources.App_bt_Resetdistance, "ResetTripA"));
                contentGrid.Children.Add(resetDistanceLayout);

                var resetTripDistanceLayout = new StackLayout
                {
                    HorizontalOptions = LayoutOptions.Start,
                    HeightRequest = 60
                };
                PlaceInRow(resetTripDistanceLayout, 10);
                resetTripDistanceLayout.Children.Add(CreateResetButton(EBike.Resources.App_bt_Resettripdistance, "ResetTripB"));
                contentGrid.Children.Add(resetTripDistanceLayout);

                var resetTripTimeLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.Start,
                    HeightRequest = 60
                };
                PlaceInRow(resetTripTimeLayout, 11);
                resetTripTimeLayout.Children.Add(CreateResetButton(EBike.Resources.App_bt_Resettriptime, "ResetTrip"));
                contentGrid.Children.Add(resetTripTimeLayout);

                scrollView.Content = contentGrid;
                pageGrid.Children.Add(scrollView);
                return pageGrid;
            }

            /// <summary>
            /// Builds an icon-plus-caption frame whose tap runs the command found at commandPath on
            /// the binding context. No Tapped handler is attached, so a missing command makes the
            /// tap do nothing.
            /// </summary>
            private FrameButtonControl CreateResetButton(string text, string commandPath)
            {
                var icon = CreateIcon("BaseBoldPathColor", "ArrayPath");
                var caption = CreateCaption(text);
                var button = CreateFrameButton(CreateButtonContent(new Thickness(20, 0), icon, caption));
                // Start alignment keeps the frame only as wide as its content instead of
                // stretching across the stack.
                button.HorizontalOptions = LayoutOptions.Start;
                var tap = new TapGestureRecognizer();
                tap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding(commandPath));
                button.GestureRecognizers.Add(tap);
                return button;
            }

            /// <summary>
            /// Every framed button shares the WhiteFrameStyle resource and is centred vertically
            /// inside its horizontal row.
            /// </summary>
            private FrameButtonControl CreateFrameButton(View content)
            {
                var button = new FrameButtonControl
                {
                    Style = (Style)FindResource("WhiteFrameStyle"),
                    VerticalOptions = LayoutOptions.Center
                };
                button.Content = content;
                return button;
            }

            /// <summary>
            /// Children are stacked with zero spacing, so gaps come from the icon's right margin
            /// and padding comes from the wrapping grid's margin. For example, new Thickness(20, 0)
            /// adds 20 on the left and right and nothing vertically.
            /// </summary>
            private static Grid CreateButtonContent(Thickness margin, params View[] views)
            {
                var layout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    Spacing = 0
                };
                foreach (var view in views)
                    layout.Children.Add(view);

                var grid = new Grid { Margin = margin };
                grid.Children.Add(layout);
                return grid;
            }

            private Xamarin.Forms.Shapes.Path CreateIcon(string styleKey, string dataKey)
            {
                // The right margin of 10 provides the gap between the icon and its caption, since
                // the button stack has no spacing.
                var icon = new Xamarin.Forms.Shapes.Path
                {
                    Style = (Style)FindResource(styleKey),
                    Margin = new Thickness(0, 0, 10, 0),
                    WidthRequest = 30,
                    HeightRequest = 30,
                    Rotation = 0
                };
                Grid.SetColumn(icon, 0);
                Grid.SetRow(icon, 0);
                // The path data is looked up by key, so each icon's shape lives in resources and
                // not in this code.
                icon.Data = (Xamarin.Forms.Shapes.Geometry)FindResource(dataKey);
                return icon;
            }

            private Label CreateCaption(string text)
            {
                return new Label
                {
                    Style = (Style)FindResource("LabelStyleLigthSmall"),
                    Text = text,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Start
                };
            }

            /// <summary>
            /// A converter key that does not resolve yields a null converter, and the bound value
            /// is then applied unconverted.
            /// </summary>
            private Binding CreateBinding(string path, string converterKey)
            {
                return new Binding(path, converter: (IValueConverter)FindResource(converterKey));
            }

            /// <summary>
            /// Column 1 with a span of 2 places the view across both star columns, between the
            /// 0.05-star gutters.
            /// </summary>
            private static void PlaceInRow(View view, int row)
            {
                Grid.SetRow(view, row);
                Grid.SetColumn(view, 1);
                Grid.SetColumnSpan(view, 2);
            }

            private static void RegisterName(Xamarin.Forms.Internals.INameScope scope, string name, Element element)
            {
                scope.RegisterName(name, element);
                // An existing StyleId is kept, and only an unset one takes the registered name.
                if (element.StyleId == null)
                    element.StyleId = name;
            }

            /// <summary>
            /// Returns the first match in parentValues order, then the application resources, and
            /// otherwise null. Non-VisualElement entries and elements without resources are
            /// skipped.
            /// </summary>
            private object FindResource(string key)
            {
                foreach (var parent in parentValues)
                {
                    if (parent is VisualElement element && element.Resources != null && element.Resources.TryGetValue(key, out var value))
                        return value;
                }
                // If there is no current Application, the search ends here and the method returns
                // null.
                if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out var appValue))
                    return appValue;
                return null;
            }
        }
    }
}
