/*
 * A named colour theme that holds a colour array and a track width. It exposes its first two
 * colours as primary and secondary, and raises change notification only for Selected.
 */
using System.ComponentModel;
using System.Collections.Generic;
using Xamarin.Forms;

namespace OpTracker2.Models
{
    public class ColorThemeModel : INotifyPropertyChanged
    {
        public string Name { get; set; }
        private bool _selected;
        /// <summary>
        /// Both accessors index the Colors array directly, so it must hold at least two entries.
        /// </summary>
        public Color PrimaryColor => Colors[0];
        public Color SecondaryColor => Colors[1];
        public double TrackWidth { get; set; }
        public Color[] Colors { get; set; }
        public event PropertyChangedEventHandler PropertyChanged;

        public bool Selected
        {
            get => _selected;
            set
            {
                // Returns early when the value is unchanged, so no redundant event is raised.
                if (_selected == value) return;
                _selected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
            }
        }

        public ColorThemeModel(string name, Color[] colors, double trackWidth)
        {
            Name = name;
            Colors = colors;
            TrackWidth = trackWidth;
        }

        /// <summary>
        /// Builds a list of steps copies of SecondaryColor. For example, 3 gives three identical
        /// entries and 0 gives an empty list. A negative count makes the List constructor throw.
        /// </summary>
        public List<Color> GetColorRamp(int steps)
        {
            var list = new List<Color>(steps);
            for (int i = 0; i < steps; i++)
            {
                list.Add(SecondaryColor);
            }
            return list;
        }
    }
}
