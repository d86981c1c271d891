/*
 * A block's record, with the stored fields marked for a SQLite table and display-only values
 * tagged [Ignore] so they are not stored. Setters raise PropertyChanged for their own name and for
 * any computed property that reads the same field, so bound views refresh derived text and
 * colours. BackgroundColor depends on Selected and ListIndex together. Forest, PercentComplete and
 * the other auto-properties raise no change events.
 */
using System;
using System.ComponentModel;
using SQLite;
using Xamarin.Forms;
using Microsoft.Data.Sqlite;
using Serilog;
using OpTracker2.Converters;
using System.Runtime.CompilerServices;
using OpTracker2.Constants;
using OpTracker2.Services;

namespace OpTracker2.Models
{
    public class BlockDetailsModel : INotifyPropertyChanged
    {
        /// <summary>
        /// BlockID is the table's primary key, so each stored row is identified by it.
        /// </summary>
        [PrimaryKey]
        public string BlockID { get; set; }
        public string Forest { get; set; }
        private string _status = string.Empty;
        public string Status
        {
            get => _status;
            set
            {
                _status = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
            }
        }
        public double PercentComplete { get; set; }
        public DateTime BlockPreparedDate { get; set; }
        /// <summary>
        /// Starts at -1 rather than 0 until a value is assigned.
        /// </summary>
        public long LastTrackObjectID { get; set; } = -1;
        public string TracksURL { get; set; }

        public bool IncompleteUploadingTracks { get; set; } = false;

        /// <summary>
        /// Set to the creation time in UTC; the AsString properties convert it to local time for
        /// display.
        /// </summary>
        public DateTime DateAdded { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Defaults to the earliest possible date, so DateAdded is later than it and
        /// DateEditedAsString reads "Never" until a later edit time is assigned.
        /// </summary>
        private DateTime _dateEdited = DateTime.MinValue.ToUniversalTime();
        public DateTime DateEdited
        {
            get => _dateEdited;
            set
            {
                _dateEdited = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DateEdited)));
                // DateEditedAsString is computed from this field, so its change is raised here as
                // well.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DateEditedAsString)));
            }
        }
        [Ignore]
        public string DateAddedAsString => DateAdded.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
        [Ignore]
        public string DatePreparedAsString => BlockPreparedDate.ToLocalTime().ToString("yyyy-MM-dd");
        /// <summary>
        /// Shows a date only when DateEdited is not earlier than DateAdded; if the two are equal
        /// the formatted date is shown, not "Never".
        /// </summary>
        [Ignore]
        public string DateEditedAsString => DateAdded > DateEdited ? "Never" : DateEdited.ToLocalTime().ToString("yyyy-MM-dd HH:mm");

        /// <summary>
        /// The unsynced counts are runtime values tagged [Ignore], so they are not stored.
        /// </summary>
        private int _unsyncedTrackCount;
        [Ignore]
        public int UnsyncedTrackCount
        {
            get => _unsyncedTrackCount;
            set
            {
                _unsyncedTrackCount = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UnsyncedTrackCount)));
                // UnsyncedCount is the sum of both counts, so it must be re-raised whenever either
                // one changes.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UnsyncedCount)));
            }
        }
        private int _unsyncedGeoNotesCount;
        [Ignore]
        public int UnsyncedGeoNotesCount
        {
            get => _unsyncedGeoNotesCount;
            set
            {
                _unsyncedGeoNotesCount = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UnsyncedGeoNotesCount)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UnsyncedCount)));
            }
        }
        /// <summary>
        /// For example, 3 unsynced tracks and 2 unsynced notes give 5.
        /// </summary>
        [Ignore]
        public int UnsyncedCount => _unsyncedTrackCount + _unsyncedGeoNotesCount;

        private bool _selected;
        [Ignore]
        public bool Selected
        {
            get => _selected;
            set
            {
                _selected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
                // BackgroundColor reads Selected, so bound views must re-query it.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BackgroundColor)));
            }
        }
        private int _listIndex;
        [Ignore]
        public int ListIndex
        {
            get => _listIndex;
            set
            {
                _listIndex = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ListIndex)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BackgroundColor)));
            }
        }
        /// <summary>
        /// Selection takes priority over row striping. Unselected rows alternate by index: 0, 2, 4
        /// use "inactiveColor" and 1, 3 use "backgroundColor". Every branch needs
        /// Application.Current with these resource keys holding Color values.
        /// </summary>
        [Ignore]
        public Color BackgroundColor
        {
            get
            {
                if (Selected)
                {
                    return (Color)Xamarin.Forms.Application.Current.Resources["activeColor"];
                }
                else
                {
                    if (ListIndex % 2 == 0)
                    {
                        return (Color)Xamarin.Forms.Application.Current.Resources["inactiveColor"];
                    }
                    else
                    {
                        return (Color)Xamarin.Forms.Application.Current.Resources["backgroundColor"];
                    }
                }
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
