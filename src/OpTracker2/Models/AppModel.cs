/*
 * Holds the shared application state as a single instance built by a static field initializer. The
 * constructor creates the database service, then a block service that is given this instance,
 * loads or creates settings, and touches the audio singleton. LoadMapModels appends block details
 * to an observable collection, and sleep changes are pushed to OnSleepChanged subscribers.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using OpTracker2.Services;
using System.Collections.ObjectModel;
using System.Reactive.Subjects;

namespace OpTracker2.Models
{
    /// <summary>
    /// Private constructor for this class is necessary to ensure "singleton" nature of the class
    /// </summary>
    public class AppModel : INotifyPropertyChanged
    {
        private ObservableCollection<BlockDetailsModel> _blockDetails = new ObservableCollection<BlockDetailsModel>();
        private bool _sleeping;

        private AppModel()
        {
            DatabaseAccessService = new DatabaseAccessService();
            // The block service receives this instance before LoadSettings runs, so Settings is
            // still null at that point.
            BlockManagementService = new BlockManagementService(this);

            LoadSettings();

            // Reading Instance forces the audio singleton to be created during startup.
            _ = AudioService.Instance;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler<bool> OnSleepChanged;

        public SettingsModel Settings { get; private set; }

        public ObservableCollection<BlockDetailsModel> BlockDetails
        {
            get => _blockDetails;

            set
            {
                if (_blockDetails == value)
                    return;


                // Null assignments are ignored, so BlockDetails is never null.
                if (value == null)
                    return;

                _blockDetails = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("BlockDetails"));
            }
        }

        public DatabaseAccessService DatabaseAccessService { get; private set; }

        public BlockManagementService BlockManagementService { get; private set; }

        /// <summary>
        /// Tracks whether the app is currently in sleeping mode or not
        /// </summary>
        public bool Sleeping
        {
            get => _sleeping;

            set
            {
                // There is no equality check, so assigning the same value still notifies
                // subscribers.
                _sleeping = value;
                OnSleepChanged?.Invoke(this, _sleeping);
            }
        }

        public static AppModel Instance => _instance;

        public string VersionNumber
        {
            get
            {
                return "Version: " + typeof(AppModel).GetTypeInfo().Assembly.GetCustomAttribute<System.Reflection.AssemblyFileVersionAttribute>().Version;
            }
        }

        public void LoadSettings()
        {
            Settings = DatabaseAccessService.LoadSettings();

            // there are not saved settings, create a new one
            if (Settings == null)
            {
                Settings = new SettingsModel();
                // The new default settings are saved right away, so later loads find stored
                // settings.
                DatabaseAccessService.SaveSettings(Settings);
            }
            else
                Settings.UpdateSettings();
        }

        public void SaveSettings()
        {
            DatabaseAccessService.SaveSettings(Settings);
        }

        public void LoadMapModels()
        {
            foreach (var b in BlockManagementService.LoadAllBlockDetails())
            {
                // Items are appended without clearing first, so calling this twice duplicates
                // every block.
                BlockDetails.Add(b);
            }
        }

        /// <summary>
        /// This initializer runs once, so the private constructor runs once and Instance always
        /// returns this object.
        /// </summary>
        private static readonly AppModel _instance = new AppModel();

    }
}
