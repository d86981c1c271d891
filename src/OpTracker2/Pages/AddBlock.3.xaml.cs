using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using XamarinHelpers.Xamarin;
using OpTracker2.ViewModels;
using OpTracker2.Enums;
using OpTracker2.Models;
using OpTracker2.Api;
using Xamarin.Essentials;
using System.Runtime.CompilerServices;
using SQLite;
using SQLiteNetExtensions.Extensions;
using OpTracker2.Internationalization.Resources;
using Serilog;
using OpTracker2.Services;
using OpTracker2.Helpers;
using OpTracker2.Controls;
using OpTracker2.ViewModels.Read;

namespace OpTracker2.Pages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class AddBlock : ContentPage
	{
		public AddBlock ()
		{
			InitializeComponent ();
		}

		/// <summary>
		/// Builds one row template with a data-bound ID, date and status separated by thin
		/// dividers.
		/// </summary>
		private ViewCell CreateBlockRowCell ()
		{
			var rowLayout = new StackLayout
			{
				Margin = new Thickness (0),
				Padding = new Thickness (0),
				Orientation = StackOrientation.Vertical,
				Spacing = 0
			};
			// The row colour is bound to the item's BackgroundColor, so the item decides how the
			// row is highlighted.
			rowLayout.SetBinding (VisualElement.BackgroundColorProperty, "BackgroundColor");

			var rowTap = new TapGestureRecognizer ();
			// The tap is attached to the row layout, so taps anywhere on the row, dividers
			// included, reach the handler.
			rowTap.Tapped += BlockListViewItemTapped;
			rowLayout.GestureRecognizers.Add (rowTap);

			var rowGrid = new Grid
			{
				Margin = new Thickness (0),
				Padding = new Thickness (0),
				HeightRequest = 65,
				VerticalOptions = LayoutOptions.FillAndExpand
			};
			// The star column takes whatever is left after the fixed 175 and 165 date and status
			// columns, so long IDs are truncated at the tail.
			rowGrid.ColumnDefinitions.Add (new ColumnDefinition { Width = GridLength.Star });
			// The 0.5 columns hold the divider BoxViews, so each divider's width matches its
			// column exactly.
			rowGrid.ColumnDefinitions.Add (new ColumnDefinition { Width = new GridLength (0.5) });
			rowGrid.ColumnDefinitions.Add (new ColumnDefinition { Width = new GridLength (175) });
			rowGrid.ColumnDefinitions.Add (new ColumnDefinition { Width = new GridLength (0.5) });
			rowGrid.ColumnDefinitions.Add (new ColumnDefinition { Width = new GridLength (165) });

			var blockIdLabel = new Label
			{
				Padding = new Thickness (10),
				HorizontalOptions = LayoutOptions.FillAndExpand,
				LineBreakMode = LineBreakMode.TailTruncation
			};
			Grid.SetColumn (blockIdLabel, 0);
			// Dynamic resources keep the labels and dividers in step with theme changes without
			// rebuilding the cell.
			blockIdLabel.SetDynamicResource (VisualElement.StyleProperty, "myBlocksRowLabelStyle");
			blockIdLabel.SetBinding (Label.TextProperty, "BlockID");
			rowGrid.Children.Add (blockIdLabel);

			var firstDivider = new BoxView
			{
				Margin = new Thickness (0),
				VerticalOptions = LayoutOptions.FillAndExpand,
				WidthRequest = 0.5
			};
			Grid.SetColumn (firstDivider, 1);
			firstDivider.SetDynamicResource (VisualElement.BackgroundColorProperty, "foregroundColor");
			rowGrid.Children.Add (firstDivider);

			var datePreparedLabel = new Label
			{
				Padding = new Thickness (10),
				HorizontalOptions = LayoutOptions.Center
			};
			Grid.SetColumn (datePreparedLabel, 2);
			datePreparedLabel.SetDynamicResource (VisualElement.StyleProperty, "myBlocksRowLabelStyle");
			datePreparedLabel.SetBinding (Label.TextProperty, "DatePreparedAsString");
			rowGrid.Children.Add (datePreparedLabel);

			var secondDivider = new BoxView
			{
				Margin = new Thickness (0),
				VerticalOptions = LayoutOptions.FillAndExpand,
				WidthRequest = 0.5
			};
			Grid.SetColumn (secondDivider, 3);
			secondDivider.SetDynamicResource (VisualElement.BackgroundColorProperty, "foregroundColor");
			rowGrid.Children.Add (secondDivider);

			var statusLabel = new Label
			{
				Padding = new Thickness (10),
				HorizontalOptions = LayoutOptions.Center
			};
			Grid.SetColumn (statusLabel, 4);
			statusLabel.SetDynamicResource (VisualElement.StyleProperty, "myBlocksRowLabelStyle");
			object stringCaseConverter;
			// The converter is looked up on the page first and falls back to the application
			// resources; a missing key in both throws when indexing Application.Current.Resources.
			if (!Resources.TryGetValue ("StringCaseConverter", out stringCaseConverter))
				stringCaseConverter = Application.Current.Resources ["StringCaseConverter"];
			// Parameter "T" is passed to the converter as is; the status shows in capitals only if
			// that converter maps "T" to upper case.
			statusLabel.SetBinding (Label.TextProperty, new Binding ("Status", converter: (IValueConverter)stringCaseConverter, converterParameter: "T"));
			rowGrid.Children.Add (statusLabel);

			rowLayout.Children.Add (rowGrid);

			// The row divider sits below the grid inside the vertical stack, drawing a line
			// between rows.
			var rowDivider = new BoxView
			{
				HeightRequest = 0.5
			};
			rowDivider.SetDynamicResource (VisualElement.BackgroundColorProperty, "foregroundColor");
			rowLayout.Children.Add (rowDivider);

			return new ViewCell { View = rowLayout };
		}
	}
}
