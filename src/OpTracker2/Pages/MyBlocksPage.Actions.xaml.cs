/*
 * Handles the taps on the block list page: toggling and bulk selection, sorting by a tapped column
 * header, and the load, delete, add, settings and about actions. Selection changes go through
 * RefreshButtonState, which sets the sync, delete and load buttons from the count of selected
 * blocks and the license flag. Loading a block first checks location permission. It then either
 * pushes a login page, when a TorteVo SSID is set, or loads the block model with progress text and
 * opens the map modally. ColumnTapped and SortBlocks share the sort state held in
 * _sortByColumnHeader and _sortIsAscending.
 */
using System;
using System.Drawing;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Essentials;
using OpTracker2.Converters;
using Serilog.Events;
using OpTracker2.Extensions;
using OpTracker2.Models;
using OpTracker2.ViewModel;
using Polygon = Esri.ArcGISRuntime.Geometry.Polygon;
using OpTracker2.Controls;
using OpTracker2.Services;

namespace OpTracker2.Pages
{
    using Beldalor = global::Beldalor;
	public partial class MyBlocksPage : ContentPage
	{
		/// <summary>
		/// Acts only with exactly one selected block and a valid license, the same rule that
		/// activates the load button. The block is deselected before any prompt. The overlay is
		/// hidden at the end after the login page, after the map page, or after the user declines.
		/// </summary>
		private async void OnLoadBlockTapped(object sender, EventArgs args)
		{
			Beldalor.Utils.Metrics.TrackEvent("On Load Block Tapped Called");

			// Restrict functionality to a single block
			if(_appModel.BlockDetails.Count(x => x.Selected) == 1 && _licenseValid)
			{
				// Get first selected block
				var blockToLoad = _appModel.BlockDetails.FirstOrDefault(x => x.Selected);

				blockToLoad.Selected = false;

                bool proceedWithLoad = true;
                // if the block had any work in in_progress state when it was last synced, notify the user
                if (blockToLoad.IncompleteUploadingTracks)
                {
                    // The alert returns true for Yes, so No leaves proceedWithLoad false and goes
                    // straight to hiding the overlay.
                    proceedWithLoad = await DisplayAlert(Internationalization.Resources.AppResources.IncompleteSyncTitle, Internationalization.Resources.AppResources.IncompleteSyncFirstMsg + " " + blockToLoad.BlockID + " " + Internationalization.Resources.AppResources.IncompleteSyncLastMsg + "\n\n" + Internationalization.Resources.AppResources.LoadBlockWithExistingTracks + "\n\n" + Internationalization.Resources.AppResources.WantToLoadBlock, Internationalization.Resources.AppResources.Yes, Internationalization.Resources.AppResources.No);
                }

                if (proceedWithLoad)
                {
                    try
                    {
                        // Permission is requested only when not already granted. A refusal shows a
                        // message and returns before the overlay is shown, so nothing needs
                        // hiding.
                        var locationPermissionStatus = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
                        if (locationPermissionStatus != PermissionStatus.Granted)
                        {
                            var status = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
                            if (status != PermissionStatus.Granted)
                            {
                                _statusLabel.Text = Internationalization.Resources.AppResources.UnauthorizedAccessLocationService;
                                RefreshButtonState();
                                return;
                            }
                        }
                    }
                    catch(Exception e)
                    {
                        // Any failure while checking or requesting permission is tracked and ends
                        // the load before the overlay is shown.
                        Beldalor.Utils.Metrics.TrackError(e);
                        _statusLabel.Text = Internationalization.Resources.AppResources.LocationPermissionError;
                        return;
                    }

                    ProgressBarOverlay.IsVisible = true;

                    // Check if TorteVo has been configured and route the user to the login screen if it has
                    if (!string.IsNullOrWhiteSpace(AppModel.Instance.Settings.TORTEVO_II_SSID))
                    {
                        Beldalor.Utils.Metrics.TrackEvent("On Load Block Tapped, TorteVo Configured, showing login screen.", "BlockID", blockToLoad.BlockID);
                        // With a TorteVo SSID configured, the block is handed to the login view
                        // model instead of being loaded here.
                        await Navigation.PushAsync(new LoginPage(new LoginViewModel(Navigation, blockToLoad)));
                    }
                    else
                    {
                        Beldalor.Utils.Metrics.TrackEvent("On Load Block Tapped Loading Block","BlockID",blockToLoad.BlockID);
                        PrimaryProgressMessage.Text = Internationalization.Resources.AppResources.LoadingBlock + ": " + blockToLoad.BlockID;
                        SecondaryProgressMessage.Text = Internationalization.Resources.AppResources.Initializing;
                        // Progress<string> raises ProgressChanged on the context it was created
                        // on, here the UI thread, so each message from the load service can set
                        // the label directly.
                        Progress<string> blockLoadProgress = new Progress<string>();
                        blockLoadProgress.ProgressChanged += (progSender, progMessage) =>
                        {
                            SecondaryProgressMessage.Text = progMessage;
                        };

                        var blockModel = await _appModel.BlockManagementService.LoadBlockModel(blockToLoad, blockLoadProgress);
                        Page mapPage = new MapPage(blockModel);
                        // The map is pushed modally, while the login, add, settings and about
                        // pages use PushAsync.
                        await Navigation.PushModalAsync(mapPage);
                    }
                }

                ProgressBarOverlay.IsVisible = false;
            }
		}

		private void TorteVoConnectionChanged(TorteVoService service)
		{
			// The connection event may be raised off the UI thread, so the icon changes are
			// marshalled to the main thread. The state is read from TorteVoService.Instance, not
			// from the passed service.
			Device.BeginInvokeOnMainThread(() =>
			{
				if (TorteVoService.Instance.Connected)
				{
					// The color is set as a dynamic resource by key, so it follows later changes
					// to that resource.
					_tortevoConnected.SetDynamicResource(IronIcon.ColorProperty, "tortevoConnected");
					_tortevoConnected.Icon = "satellite";
				}
				else
				{
					_tortevoConnected.SetDynamicResource(IronIcon.ColorProperty, "tortevoDisconnected");
					_tortevoConnected.Icon = "satellite-disconnected";
				}
			});
		}

		private void OnBlockViewItemTapped(object sender, EventArgs args)
		{
			// The tapped view's binding context is taken to be the row's BlockDetailsModel, and
			// each tap flips its selection.
			var blockTapped = (sender as View).BindingContext as BlockDetailsModel;
			blockTapped.Selected = !blockTapped.Selected;
			RefreshButtonState();
		}

		private void SelectAllBlocks(object sender, EventArgs args)
		{
			_appModel.BlockDetails.ForEach(x => x.Selected = true);
			RefreshButtonState();
		}

		private void UnSelectAllBlocks(object sender, EventArgs args)
		{
			_appModel.BlockDetails.ForEach(x => x.Selected = false);
			RefreshButtonState();
		}

		private async void OnDeleteBlockTapped(object sender, EventArgs args)
		{
			Beldalor.Utils.Metrics.TrackEvent("On Delete Block Tapped Called");

			// If the button is active but settings disallow deleting, the user gets a failure
			// alert instead. If the button is inactive, nothing happens.
			if (_deleteBlockButton.Active && _appModel.Settings.ALLOWING_DELETE_BLOCK)
			{
				var deleteBlockConfirmation = await DisplayAlert(Internationalization.Resources.AppResources.DeleteBlockTitle, Internationalization.Resources.AppResources.BlockDeleteConfirmationMsg, Internationalization.Resources.AppResources.Yes, Internationalization.Resources.AppResources.No);

				if (deleteBlockConfirmation)
				{
					// Each pass looks up the first selected block again. The loop ends only once
					// DeleteBlock has removed that block from BlockDetails or cleared its Selected
					// flag.
					while (_appModel.BlockDetails.Any(x => x.Selected))
					{
						_appModel.BlockManagementService.DeleteBlock(_appModel.BlockDetails.FirstOrDefault(x => x.Selected));
					}

					RefreshButtonState();
				}
			}
			else if(_deleteBlockButton.Active && !_appModel.Settings.ALLOWING_DELETE_BLOCK)
			{
				await DisplayAlert(Internationalization.Resources.AppResources.DeleteBlockFailTitle, Internationalization.Resources.AppResources.DeleteBlockFailMsg, Internationalization.Resources.AppResources.OK);
			}
		}

		private async void OnAddBlockTapped(object sender, EventArgs e)
		{
			Beldalor.Utils.Metrics.TrackEvent("On Add Block Tapped Called");

			// Selection is cleared and the buttons refreshed before leaving the page.
			_appModel.BlockDetails.ForEach(x => x.Selected = false);
			RefreshButtonState();
			Page addBlockPage = new AddBlock();
			await Navigation.PushAsync(addBlockPage);
		}

		private async void OnSettingsTapped(object sender, EventArgs e)
		{
			Beldalor.Utils.Metrics.TrackEvent("On Settings Tapped Called");

			// Check if settings password is set and if so prompt for settings password
			if (AppModel.Instance.Settings.SETTINGS_PASSWORD_SET == true)
			{
				// With a password set, only the overlay is shown here. OnPasswordOkTapped opens
				// the settings page once the entry matches.
				_passwordOverlay.IsVisible = true;
				return;
			}
			else
			{
				_appModel.BlockDetails.ForEach(x => x.Selected = false);
				RefreshButtonState();
				Page settingsPage = new SettingsPage();
				await Navigation.PushAsync(settingsPage);
				return;
			}
		}

		private void OnPasswordCancelTapped(object sender, EventArgs e)
		{
			_passwordEntry.Text = string.Empty;
			_passwordOverlay.IsVisible = false;
		}

		private async void OnPasswordOkTapped(object sender, EventArgs e)
		{
			// Both branches empty the entry, so a retry starts from a blank field. A match also
			// does the same deselect and navigation as the path without a password.
			if (_passwordEntry.Text == "<SETTINGS_PASSWORD>")
			{
				_passwordOverlay.IsVisible = false;
				_passwordEntry.Text = string.Empty;
				_appModel.BlockDetails.ForEach(x => x.Selected = false);
				RefreshButtonState();
				Page settingsPage = new SettingsPage();
				await Navigation.PushAsync(settingsPage);
				return;
			}
			else
			{
				_passwordEntry.Text = string.Empty;
				await DisplayAlert(Internationalization.Resources.AppResources.IncorrectPasswordTitle, Internationalization.Resources.AppResources.IncorrectPasswordMsg, Internationalization.Resources.AppResources.OK);
				return;
			}
		}

		private async void OnAboutTapped(object sender, EventArgs e)
		{
			Beldalor.Utils.Metrics.TrackEvent("On About Tapped Called");

			_appModel.BlockDetails.ForEach(x => x.Selected = false);
			Page aboutPage = new AboutPage();
			await Navigation.PushAsync(aboutPage);
		}

		private void RefreshButtonState()
		{
			// Example: two selected blocks make sync and delete active but load inactive. Exactly
			// one makes load active only when the license is valid.
			int selectedBlocksCount = _appModel.BlockDetails.Count(x => x.Selected == true);
			_syncBlockButton.Active = selectedBlocksCount > 0;
			_deleteBlockButton.Active = selectedBlocksCount > 0;
			_loadBlockButton.Active = selectedBlocksCount == 1 && _licenseValid;
		}

		private void ColumnTapped(object sender, EventArgs e)
		{
			StackLayout selectedHeader = sender as StackLayout;
			// Each sortable header holds a StackLayout whose second child is its sort icon.
			var sortIndicator = (((selectedHeader.Children[0] as StackLayout).Children[1] as IronIcon));

			// A newly tapped header starts ascending. Tapping the current header again flips the
			// direction, so three taps give ascending, then descending, then ascending.
			if (selectedHeader != _sortByColumnHeader)
			{
				_sortIsAscending = true;
			}
			else
			{
				_sortIsAscending = !_sortIsAscending;
			}

			((((_sortByColumnHeader.Children[0] as StackLayout).Children[1] as IronIcon)).IsVisible) = false;
			// The previous header's icon is hidden first, so when the same header is tapped it is
			// shown again here.
			sortIndicator.IsVisible = true;

			sortIndicator.Icon = _sortIsAscending ? "sort-list-a" : "sort-list-d";

			_sortByColumnHeader = selectedHeader;

			SortBlocks();
		}

		void SortBlocks()
		{
			// Any header other than these four leaves the order unchanged but still renumbers
			// ListIndex.
			if (_sortByColumnHeader == _blockIdHeader)
			{
				_appModel.BlockDetails.Sort((a, b) => a.BlockID.CompareTo(b.BlockID), _sortIsAscending);
			}
			else if (_sortByColumnHeader == _dateAddedHeader)
			{
				_appModel.BlockDetails.Sort((a, b) => a.DateAdded.CompareTo(b.DateAdded), _sortIsAscending);
			}
			else if (_sortByColumnHeader == _lastSyncedHeader)
			{
				_appModel.BlockDetails.Sort((a, b) => a.DateEdited.CompareTo(b.DateEdited), _sortIsAscending);
			}
			else if (_sortByColumnHeader == _syncedHeader)
			{
				// The synced column sorts by each block's count of unsynced items.
				_appModel.BlockDetails.Sort((a, b) => a.UnsyncedCount.CompareTo(b.UnsyncedCount), _sortIsAscending);
			}

			// ListIndex is reset to each block's position, so after sorting it matches list order,
			// starting at 0 for the first block.
			for (int i = 0; i < _appModel.BlockDetails.Count; ++i)
            {
                _appModel.BlockDetails[i].ListIndex = i;
            }
		}
	}
}
