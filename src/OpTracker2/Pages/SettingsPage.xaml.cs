using OpTracker2.Constants;
using OpTracker2.Internationalization.Resources;
using OpTracker2.Models;
using System;
using System.IO;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace OpTracker2.Pages
{
    public partial class SettingsPage : ContentPage
    {
        private async void OnTroubleshootBlockTapped(object sender, EventArgs e)
        {
            // Nothing is touched unless the user confirms; declining returns silently.
            bool confirmed = await DisplayAlert(AppResources.TroubleshootBlock, AppResources.TroubleshootBlockConfirmationMsg, AppResources.Yes, AppResources.No);
            if (confirmed)
            {
                var status = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();
                if (status != PermissionStatus.Granted)
                {
                    status = await Permissions.RequestAsync<Permissions.StorageWrite>();

                    // A second refusal ends the export before any folder is created or deleted.
                    if (status != PermissionStatus.Granted)
                    {
                        await DisplayAlert(AppResources.TroubleshootFailTitle, AppResources.UnauthorizedAccessStorageService, AppResources.OK);
                        return;
                    }
                }

                if (status == PermissionStatus.Granted)
                {
                    // Export folder is named after the signed-in user, so each account gets its
                    // own copy under the public folder.
                    var exportFolderPath = Path.Combine(LocalStorageConstants.PublicFolderPath, AppModel.Instance.Settings.AGOL_USERNAME + "-Blocks");

                    // Deleting first keeps a fresh export: File.Copy without overwrite would throw
                    // on a file left by an earlier run.
                    if (Directory.Exists(exportFolderPath))
                        Directory.Delete(exportFolderPath, true);
                    Directory.CreateDirectory(exportFolderPath);

                    // Matches every per-block database file in private storage; if none exist, the
                    // folder is left empty and success is still shown.
                    foreach (string dbFilePath in Directory.GetFiles(LocalStorageConstants.PrivateFolderPath, string.Format("ellevik_op_tracker_data_{0}.db", "*")))
                    {
                        File.Copy(dbFilePath, Path.Combine(exportFolderPath, Path.GetFileName(dbFilePath)));
                    }
                }
                await DisplayAlert(AppResources.TroubleshootSuccessTitle, AppResources.TroubleshootSuccessMsg, AppResources.OK);
            }
        }

        /// <summary>
        /// Exactly one swatch gets "activeColor" when the colour matches one of the five; any other
        /// colour leaves all five on "midgroundColor". Dynamic resources keep the highlight in step
        /// with theme changes.
        /// </summary>
        private void UpdateSelectedBoundaryColor(Color selectedColor)
        {
            if (selectedColor == Color.Lime)
            {
                _boundaryGreen.SetDynamicResource(BackgroundColorProperty, "activeColor");
            }
            else
            {
                _boundaryGreen.SetDynamicResource(BackgroundColorProperty, "midgroundColor");
            }

            if (selectedColor == Color.Black)
            {
                _boundaryBlack.SetDynamicResource(BackgroundColorProperty, "activeColor");
            }
            else
            {
                _boundaryBlack.SetDynamicResource(BackgroundColorProperty, "midgroundColor");
            }

            if (selectedColor == Color.White)
            {
                _boundaryWhite.SetDynamicResource(BackgroundColorProperty, "activeColor");
            }
            else
            {
                _boundaryWhite.SetDynamicResource(BackgroundColorProperty, "midgroundColor");
            }

            if (selectedColor == Color.Yellow)
            {
                _boundaryYellow.SetDynamicResource(BackgroundColorProperty, "activeColor");
            }
            else
            {
                _boundaryYellow.SetDynamicResource(BackgroundColorProperty, "midgroundColor");
            }

            if (selectedColor == Color.Red)
            {
                _boundaryRed.SetDynamicResource(BackgroundColorProperty, "activeColor");
            }
            else
            {
                _boundaryRed.SetDynamicResource(BackgroundColorProperty, "midgroundColor");
            }
        }

        /// <summary>
        /// The sender's colour drives both the highlight and the saved hex value, so the two always
        /// agree.
        /// </summary>
        private void BlockBoundary_TappedColor(object sender, EventArgs e)
        {
            UpdateSelectedBoundaryColor((sender as Controls.IronIcon).Color);

            (BindingContext as SettingsModel).BLOCK_BOUNDARY_COLOR = (sender as Controls.IronIcon).Color.ToHex();
        }

        /// <summary>
        /// Every distance slider takes the same unit string, so all displayed distances share one
        /// length unit; a null selection passes null to each slider.
        /// </summary>
        private void OnLengthPickerSelectedIndexChanged(object sender, EventArgs e)
        {
            var pickerSelectedItem = (sender as Picker).SelectedItem as string;

            _maxDistanceBetweenPointsSlider.Unit = pickerSelectedItem;
            _minAccuracySlider.Unit = pickerSelectedItem;
            _autIntervalSlider.Unit = pickerSelectedItem;
            _layerDisplayHaloDistSlider.Unit = pickerSelectedItem;
            _boundaryBufferSlider.Unit = pickerSelectedItem;
            _alarmBufferSlider.Unit = pickerSelectedItem;
            _offlineDataBufferSlider.Unit = pickerSelectedItem;
            _machineSwathSlider.Unit = pickerSelectedItem;
        }
    }
}
