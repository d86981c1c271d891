/*
 * Pairs a display name with a DisplayBy string and tracks whether this mode is selected. Selected
 * raises PropertyChanged only when its value changes; Name and DisplayBy raise no events.
 */
using Esri.ArcGISRuntime.Data;
using System.ComponentModel;

namespace OpTracker2.Models
{
    public class TrackDisplayModeModel : INotifyPropertyChanged
    {
        public string Name { get; set; }
        public string DisplayBy { get; set; }
        private bool _selected;
        public event PropertyChangedEventHandler PropertyChanged;

        public TrackDisplayModeModel(string newName, string newDisplayBy)
        {
            Name = newName;
            DisplayBy = newDisplayBy;
        }
        public bool Selected
        {
            get => _selected;
            set
            {
                // Assigning the current value again returns here without notifying.
                if (_selected == value) return;
                _selected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
            }
        }
    }
}
