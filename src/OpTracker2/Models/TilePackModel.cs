using System.Collections.Generic;
using System.ComponentModel;

namespace OpTracker2.Models
{
    /// <summary>
    /// One imagery type of tile packs found on the device, with its legend texts and the pack files.
    /// </summary>
    public class TilePackModel : INotifyPropertyChanged
    {
        private bool _selected;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name { get; set; }
        public string FullName { get; set; }
        public string TopLegendText { get; set; }
        public string BottomLegendText { get; set; }
        public string LegendImageFilename { get; set; }
        public List<string> Paths { get; set; } = new List<string>();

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
