/*
 * Holds one alarm text and notifies listeners through PropertyChanged when DisplayAlarm changes.
 */
using System.ComponentModel;

namespace OpTracker2.Models
{
    internal class AlarmModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private string _displayAlarm;
        public string DisplayAlarm
        {
            get => _displayAlarm;

            set
            {
                // Skipping equal values avoids raising a redundant change notification.
                if (_displayAlarm == value)
                    return;

                _displayAlarm = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayAlarm)));
            }

        }

    }
}
