/*
 * A named GeoNote type whose Selected flag raises PropertyChanged only when its value actually
 * changes.
 */
using System.ComponentModel;

namespace OpTracker2.Models
{
    public class GeoNotesTypeModel : INotifyPropertyChanged
    {
        public string Name { get; set; }
        private bool _selected;
        public event PropertyChangedEventHandler PropertyChanged;

        public bool Selected
        {
            get => _selected;
            set
            {
                if (_selected == value) return;
                _selected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
            }
        }

    }
}
