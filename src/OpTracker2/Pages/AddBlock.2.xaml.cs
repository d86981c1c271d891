using OpTracker2.Models;
using OpTracker2.Services;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using OpTracker2.Controls;
using OpTracker2.Extensions;

namespace OpTracker2.Pages
{
    public partial class AddBlock : ContentPage
    {
        private void _firstRunCancelButtonTapped(object sender, EventArgs e)
        {
            AuthenticationService.Instance.ClearCredentialsAsync();

            _appModel.Settings.ResetDefaults(true);
            _appModel.SaveSettings();

            _firstRunOverlay.IsVisible = false;
            _loginOrDemoOverlay.IsVisible = true;
        }

        private void ColumnTapped(object sender, EventArgs e)
        {
            var newSortByColumnHeader = (StackLayout)sender;
            // Each header must hold a StackLayout as its first child, with the IronIcon as that
            // layout's second child. The previous header is read the same way.
            var newIcon = (IronIcon)((StackLayout)newSortByColumnHeader.Children[0]).Children[1];

            // Tapping the current header flips the direction, while tapping a different header
            // always starts ascending.
            _sortIsAscending = newSortByColumnHeader != _sortByColumnHeader ? true : !_sortIsAscending;

            ((IronIcon)((StackLayout)_sortByColumnHeader.Children[0]).Children[1]).IsVisible = false;

            newIcon.IsVisible = true;
            newIcon.Icon = _sortIsAscending ? "sort-list-a" : "sort-list-d";

            _sortByColumnHeader = newSortByColumnHeader;
            SortBlocks();
        }

        private void SortBlocks()
        {
            // The list is detached while it is sorted in place and then reattached, so the view
            // rebinds to the new order.
            _availableBlocksListView.ItemsSource = null;

            if (_sortByColumnHeader == _blockIdHeader)
                _availableBlocks.Sort((a, b) =>
                {
                    return a.BlockID.CompareTo(b.BlockID);
                }, _sortIsAscending);
            else if (_sortByColumnHeader == _dateBlockPrepHeader)
                _availableBlocks.Sort((a, b) =>
                {
                    // Dates compare as text, so the order follows the string form rather than the
                    // date value.
                    return a.DatePreparedAsString.CompareTo(b.DatePreparedAsString);
                }, _sortIsAscending);
            else if (_sortByColumnHeader == _statusHeader)
                _availableBlocks.Sort((a, b) =>
                {
                    return a.Status.CompareTo(b.Status);
                }, _sortIsAscending);

            // Loop through sorted blocks and assign each block to ListIndex
            for (int i = 0; i < _availableBlocks.Count; i++)
            {
                // Keeps each block's ListIndex equal to its position after sorting.
                _availableBlocks[i].ListIndex = i;
            }

            _availableBlocksListView.ItemsSource = _availableBlocks;
        }
    }
}
