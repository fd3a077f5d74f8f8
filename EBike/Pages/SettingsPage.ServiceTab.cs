/*
 * Builds a service screen in code for the settings page. A scroll view wraps one outer grid of
 * caption labels, each next to a label bound by property name to the binding context the views
 * inherit, plus a framed button that raises ErrorLog_Tapped. LoadDataTemplate builds the whole
 * tree in one nested object initializer. Bind sets a binding and hands the same view back, so
 * bound labels can sit inline in the Children collection initializers. Every style, color and
 * geometry is looked up by key in the page's Resources dictionary, so those keys must exist before
 * LoadDataTemplate runs.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Shapes;
using Xamarin.Forms.Xaml;

using EBike.Controls;


namespace EBike.Pages {
	public partial class SettingsPage : BasePage {

		/// <summary>
		/// Each call builds a new view tree with its own tap recognizer, and returns it typed as
		/// object.
		/// </summary>
		private object LoadDataTemplate () {
			// The recognizer is attached only to the frame button further down, so a tap anywhere
			// on that frame raises ErrorLog_Tapped.
			var tapGesture = new TapGestureRecognizer ();
			tapGesture.Tapped += ErrorLog_Tapped;

			// The outer grid has 14 rows and 5 columns. Rows of 2 are fixed spacers, row 4 has
			// zero height, and the star rows split the leftover height 1 : 2.5 : 2 : 0.75 : 0.75 :
			// 0.75. The columns total 6.2 stars, so on a 620-wide page the two 0.1* margins get 10
			// each, the caption column 400, and each value column 100. Children use Add(view,
			// column, row) or Add(view, left, right, top, bottom), where right and bottom are
			// exclusive.
			var scrollView = new ScrollView {
				BackgroundColor = (Color) Resources ["BaseBackGroundColor" ],
				Content = new Grid {
					RowDefinitions = {
						new RowDefinition { Height = (GridLength) new GridLengthTypeConverter ().ConvertFromInvariantString ("5") },
						new RowDefinition { Height = (GridLength) new GridLengthTypeConverter ().ConvertFromInvariantString ("*") },
						new RowDefinition { Height = (GridLength) new GridLengthTypeConverter ().ConvertFromInvariantString ("2") },
						new RowDefinition { Height = (GridLength) new GridLengthTypeConverter ().ConvertFromInvariantString ("2.5*") },
						new RowDefinition { Height = (GridLength) new GridLengthTypeConverter ().ConvertFromInvariantString ("0") },
						new RowDefinition { Height = (GridLength) new GridLengthTypeConverter ().ConvertFromInvariantString ("2*") },
						new RowDefinition { Height = (GridLength) new GridLengthTypeConverter ().ConvertFromInvariantString ("2") },
						new RowDefinition { Height = (GridLength) new GridLengthTypeConverter ().ConvertFromInvariantString ("0.75*") },
						new RowDefinition { Height = (GridLength) new GridLengthTypeConverter ().ConvertFromInvariantString ("2") },
						new RowDefinition { Height = (GridLength) new GridLengthTypeConverter ().ConvertFromInvariantString ("0.75*") },
						new RowDefinition { Height = (GridLength) new GridLengthTypeConverter ().ConvertFromInvariantString ("2") },
						new RowDefinition { Height = (GridLength) new GridLengthTypeConverter ().ConvertFromInvariantString ("0.75*") },
						new RowDefinition { Height = (GridLength) new GridLengthTypeConverter ().ConvertFromInvariantString ("2") },
						new RowDefinition { Height = (GridLength) new GridLengthTypeConverter ().ConvertFromInvariantString ("10") },
					},
					ColumnDefinitions = {
						new ColumnDefinition { Width = (GridLength) new GridLengthTypeConverter ().ConvertFromInvariantString ("0.1*") },
						new ColumnDefinition { Width = (GridLength) new GridLengthTypeConverter ().ConvertFromInvariantString ("4*") },
						new ColumnDefinition { Width = (GridLength) new GridLengthTypeConverter ().ConvertFromInvariantString ("*") },
						new ColumnDefinition { Width = (GridLength) new GridLengthTypeConverter ().ConvertFromInvariantString ("*") },
						new ColumnDefinition { Width = (GridLength) new GridLengthTypeConverter ().ConvertFromInvariantString ("0.1*") },
					},
					Children = {
						{ new Label {
							// Row 1 has the caption in column 1, the bound BatterySOH value in
							// column 2 and a "%" in column 3. The unit's IsVisible is bound to
							// BatterySOHUnitsVisible, so the unit can be hidden while the value
							// stays shown.
							Text = EBike.Resources.Service_string1,
							Style = (Style) Resources ["BaselabelStyleSmall"],
							VerticalOptions = LayoutOptions.Center
						}, 1, 1 },
						{ Bind (new Label {
							Style = (Style) Resources ["BaselabelStyleSmall"],
							VerticalOptions = LayoutOptions.Center
						}, Label.TextProperty, "BatterySOH"), 2, 1 },
						{ Bind (new Label {
							Text = "%",
							Style = (Style) Resources ["BaselabelStyleSmall"],
							VerticalOptions = LayoutOptions.Center,
							HorizontalOptions = LayoutOptions.Start
						}, VisualElement.IsVisibleProperty, "BatterySOHUnitsVisible"), 3, 1 },

						{ new Grid {
							// This nested grid fills outer row 3 across columns 1 to 3 (left 1,
							// right 4, top 3, bottom 4). Its columns split 4:2 between caption and
							// value, and rows 1 and 2 have zero height, so the visible rows are 0
							// and 3 to 7.
							VerticalOptions = LayoutOptions.Start,
							RowDefinitions = {
								new RowDefinition { Height = (GridLength) new GridLengthTypeConverter ().ConvertFromInvariantString ("Auto") },
								new RowDefinition { Height = (GridLength) new GridLengthTypeConverter ().ConvertFromInvariantString ("0") },
								new RowDefinition { Height = (GridLength) new GridLengthTypeConverter ().ConvertFromInvariantString ("0") },
								new RowDefinition { Height = (GridLength) new GridLengthTypeConverter ().ConvertFromInvariantString ("auto") },
								new RowDefinition { Height = (GridLength) new GridLengthTypeConverter ().ConvertFromInvariantString ("auto") },
								new RowDefinition { Height = (GridLength) new GridLengthTypeConverter ().ConvertFromInvariantString ("auto") },
								new RowDefinition { Height = (GridLength) new GridLengthTypeConverter ().ConvertFromInvariantString ("auto") },
								new RowDefinition { Height = (GridLength) new GridLengthTypeConverter ().ConvertFromInvariantString ("auto") },
							},
							ColumnDefinitions = {
								new ColumnDefinition { Width = (GridLength) new GridLengthTypeConverter ().ConvertFromInvariantString ("4*") },
								new ColumnDefinition { Width = (GridLength) new GridLengthTypeConverter ().ConvertFromInvariantString ("2*") },
							},
							Children = {

								{ new Label {
									// This caption spans both inner columns (0 to 2) in row 0, and
									// the bound ControllerStatus label shares row 0 in column 1.
									Text = EBike.Resources.Service_string2,
									Style = (Style) Resources ["BaselabelStyleThinSmall"],
									VerticalOptions = LayoutOptions.Center
								}, 0, 2, 0, 1 },
								{ Bind (new Label {
									Style = (Style) Resources ["BaselabelStyleThinSmall"],
									VerticalOptions = LayoutOptions.Center
								}, Label.TextProperty, "ControllerStatus"), 1, 0 },
								{ new Label {
									// Row 3 pairs this caption with the bound cErrorCode value.
									Text = EBike.Resources.Service_string3,
									Style = (Style) Resources ["BaselabelStyleThinSmall"],
									VerticalOptions = LayoutOptions.Center
								}, 0, 3 },
								{ Bind (new Label {
									Style = (Style) Resources ["BaselabelStyleThinSmall"],
									VerticalOptions = LayoutOptions.Center
								}, Label.TextProperty, "cErrorCode"), 1, 3 },

								{ new Label {
									// An empty caption keeps column 0 blank, so the red
									// ControllerStatusText in row 4 lines up in the value column
									// under the error code.
									Text = "",
									Style = (Style) Resources ["BaselabelStyleThinSmall"],
									VerticalOptions = LayoutOptions.Center
								}, 0, 4 },
								{ Bind (new Label {
									Style = (Style) Resources ["BaselabelStyleThinSmall"],
									VerticalOptions = LayoutOptions.Center,
									TextColor=Color.Red
								}, Label.TextProperty, "ControllerStatusText"), 1, 4 },
								{ new Label {
									// Row 5 pairs this caption with the bound LastErrorCode value.
									Text = EBike.Resources.Service_string4,
									Style = (Style) Resources ["BaselabelStyleThinSmall"],
									VerticalOptions = LayoutOptions.Center
								}, 0, 5 },
								{ Bind (new Label {
									Style = (Style) Resources ["BaselabelStyleThinSmall"],
									VerticalOptions = LayoutOptions.Center
								}, Label.TextProperty, "LastErrorCode"), 1, 5 },

								{ new Label {
									// The interpolated string holds no text, so this is another
									// blank caption for the red DisplayStatusText in row 6.
									Text = $"",
									Style = (Style) Resources ["BaselabelStyleThinSmall"],
									VerticalOptions = LayoutOptions.Center
								}, 0, 6 },
								{ Bind (new Label {
									Style = (Style) Resources ["BaselabelStyleThinSmall"],
									VerticalOptions = LayoutOptions.Center,
									TextColor=Color.Red
								}, Label.TextProperty, "DisplayStatusText"), 1, 6 },
								{ new Label {
									// Row 7 pairs this caption with the bound MotorEnabled value,
									// the last row of this nested grid.
									Text = EBike.Resources.Service_string5,
									Style = (Style) Resources ["BaselabelStyleThinSmall"],
									VerticalOptions = LayoutOptions.Center
								}, 0, 7 },
								{ Bind (new Label {
									Style = (Style) Resources ["BaselabelStyleThinSmall"],
									VerticalOptions = LayoutOptions.Center
								}, Label.TextProperty, "MotorEnabled"), 1, 7 }

							}
						}, 1, 4, 3, 4 },

						{ new Grid {
							// The second nested grid fills outer row 5 across columns 1 to 3. Rows
							// 1 to 3 have zero height, so only rows 0, 4 and 5 take space.
							VerticalOptions = LayoutOptions.Start,
							RowDefinitions = {
								new RowDefinition { Height = (GridLength) new GridLengthTypeConverter ().ConvertFromInvariantString ("Auto") },
								new RowDefinition { Height = (GridLength) new GridLengthTypeConverter ().ConvertFromInvariantString ("0") },
								new RowDefinition { Height = (GridLength) new GridLengthTypeConverter ().ConvertFromInvariantString ("0") },
								new RowDefinition { Height = (GridLength) new GridLengthTypeConverter ().ConvertFromInvariantString ("0") },
								new RowDefinition { Height = (GridLength) new GridLengthTypeConverter ().ConvertFromInvariantString ("auto") },
								new RowDefinition { Height = (GridLength) new GridLengthTypeConverter ().ConvertFromInvariantString ("auto") },
							},
							ColumnDefinitions = {
								new ColumnDefinition { Width = (GridLength) new GridLengthTypeConverter ().ConvertFromInvariantString ("4*") },
								new ColumnDefinition { Width = (GridLength) new GridLengthTypeConverter ().ConvertFromInvariantString ("2*") },
							},
							Children = {
								{ new Label {
									// Row 0's caption spans both columns, and the bound
									// DisplayStatus label also sits in row 0, column 1.
									Text = EBike.Resources.Service_string6,
									Style = (Style) Resources ["BaselabelStyleThinSmall"],
									VerticalOptions = LayoutOptions.Center
								}, 0, 2, 0, 1 },
								{ Bind (new Label {
									Style = (Style) Resources ["BaselabelStyleThinSmall"],
									VerticalOptions = LayoutOptions.Center
								}, Label.TextProperty, "DisplayStatus"), 1, 0 },
								{ new Label {
									// Row 4 pairs this caption with the bound WalkAssist value.
									Text = EBike.Resources.Service_string8,
									Style = (Style) Resources ["BaselabelStyleThinSmall"],
									VerticalOptions = LayoutOptions.Center
								}, 0, 4 },
								{ Bind (new Label {
									Style = (Style) Resources ["BaselabelStyleThinSmall"],
									VerticalOptions = LayoutOptions.Center
								}, Label.TextProperty, "WalkAssist"), 1, 4 },
								{ new Label {
									// Row 5 pairs this caption with the bound LightStatus value.
									Text = EBike.Resources.Service_string9,
									Style = (Style) Resources ["BaselabelStyleThinSmall"],
									VerticalOptions = LayoutOptions.Center
								}, 0, 5 },
								{ Bind (new Label {
									Style = (Style) Resources ["BaselabelStyleThinSmall"],
									VerticalOptions = LayoutOptions.Center
								}, Label.TextProperty, "LightStatus"), 1, 5 }
							}
						}, 1, 4, 5, 6 },

						{ new Label {
							// The firmware caption sits in outer row 7, column 1. Its value spans
							// columns 2 and 3 (left 2, right 4) so a long version string gets both
							// value columns.
							Text = EBike.Resources.Service_string10,
							Style = (Style) Resources ["BaselabelStyleThinSmall"],
							VerticalOptions = LayoutOptions.Center
						}, 1, 7 },
						{ Bind (new Label {
							Style = (Style) Resources ["BaselabelStyleThinSmall"],
							VerticalOptions = LayoutOptions.Center
						}, Label.TextProperty, "FirmwareVersion"), 2, 4, 7, 8 },
						{ new Label {
							// Row 9 repeats the same layout for the Version value.
							Text = EBike.Resources.Service_string11,
							Style = (Style) Resources ["BaselabelStyleThinSmall"],
							VerticalOptions = LayoutOptions.Center
						}, 1, 9 },
						{ Bind (new Label {
							Style = (Style) Resources ["BaselabelStyleThinSmall"],
							VerticalOptions = LayoutOptions.Center
						}, Label.TextProperty, "Version"), 2, 4, 9, 10 },

						{ new FrameButtonControl {
							// The button fills outer row 11 across columns 1 to 3 and is centered
							// there. Its content is a horizontal stack with no spacing: a 30 by 30
							// icon drawn from the ArrayPath geometry, then the log label. The
							// icon's right margin of 10 is the only gap between them.
							Style = (Style) Resources ["WhiteFrameStyle"],
							VerticalOptions = LayoutOptions.Center,
							HorizontalOptions = LayoutOptions.Center,
							GestureRecognizers = { tapGesture },
							Content = new Grid {
								Margin=new Thickness(20,0),
								Children = {
									new StackLayout {
										Orientation = StackOrientation.Horizontal,
										HorizontalOptions = LayoutOptions.Center,
										VerticalOptions = LayoutOptions.Center,
										Spacing = 0,
										Children = {	new Path {
												// Rotation 0 leaves the geometry in its drawn
												// direction.
												Style = (Style) Resources ["BaseBoldPathColor"],
												Margin=new Thickness(0,0,10,0),
												WidthRequest=30,
												HeightRequest=30,
												Rotation=0,
												Data = (Geometry) Resources ["ArrayPath"]
												},
											new Label {
														Text = EBike.Resources.Service_bt_log,
														Style = (Style) Resources ["LabelStyleLigthSmall"],
														VerticalOptions = LayoutOptions.Center,
														HorizontalOptions = LayoutOptions.Start
													
											}
										}
									}
								}
							}
						}, 1, 4, 11, 12 },

						{ new BoxView {
							// Row 12 is a fixed 2 high, and this box spans all five columns (0 to
							// 5), margins included, so it draws a full-width silver line near the
							// bottom. Row 13's height of 10 adds padding under it.
							BackgroundColor = Color.Silver,
							HeightRequest = 2
						}, 0, 5, 12, 13 }
					}
				},
			};
			// Column span is an attached Grid property. It only has an effect if the caller places
			// the returned view in a Grid, where it then covers three columns.
			Grid.SetColumnSpan (scrollView, 3);
			return scrollView;
		}

		/// <summary>
		/// Sets a binding whose source is the target's BindingContext, with a path read as a
		/// property name at run time. The same instance comes back typed as T, so the call can
		/// stand wherever the view itself is expected. The path is a plain string with no
		/// compile-time check, so a misspelled name leaves the property at its default value.
		/// </summary>
		private static T Bind<T> (T target, BindableProperty property, string path) where T : BindableObject {
			target.SetBinding (property, path);
			return target;
		}

	}
}
