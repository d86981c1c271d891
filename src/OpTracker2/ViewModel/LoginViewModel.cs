/*
 * Lets an operator pick or type a three-digit operator code for a block and then opens that
 * block's map. The constructor reads operators.xml from the public folder into "ID\nName" list
 * entries and wires up the commands. A numpad builds the code one digit at a time, and OK is
 * enabled only at exactly three characters. Tapping a list entry or pressing OK both lead to
 * DisplayMap. It asks whether a new shift starts, sends the code, loads the block model while
 * showing progress, and swaps this page for the map page.
 */
using Esri.ArcGISRuntime.Geometry;
using OpTracker2.Constants;
using OpTracker2.Internationalization.Resources;
using OpTracker2.Models;
using OpTracker2.Pages;
using OpTracker2.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Xml.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace OpTracker2.ViewModel
{
    using Beldalor = global::Beldalor;
    public class LoginViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The EnterCode resource text is also the last list entry; OperatorTapped compares against
        /// it to switch to manual entry.
        /// </summary>
        private readonly string _userCode = AppResources.EnterCode;
        private INavigation _navigation;
        private BlockDetailsModel _blockDetails;

        private string _primaryProgressMessage;
        private string _secondaryProgressMessage;
        private bool _showProgressBar;
        private bool _isOperatorListAvailable;
        private string _operatorCode;
        private List<string> _operatorList = new List<string>();

        public string PrimaryProgressMessage
        {
            get => _primaryProgressMessage;
            set => SetProperty(ref _primaryProgressMessage, value);
        }
        public string SecondaryProgressMessage
        {
            get => _secondaryProgressMessage;
            set => SetProperty(ref _secondaryProgressMessage, value);
        }
        public bool ShowProgressBar
        {
            get => _showProgressBar;
            set => SetProperty(ref _showProgressBar, value);
        }
        public ICommand OkCommand
        {
            get;
            private set;
        }
        public ICommand OperatorTappedCommand
        {
            get;
            private set;
        }
        public bool IsOperatorListAvailable
        {
            get => _isOperatorListAvailable;
            set => SetProperty(ref _isOperatorListAvailable, value);
        }

        public string OperatorCode
        {
            get => _operatorCode;
            set
            {
                // After a change, OK re-checks its three-character rule. During construction
                // OkCommand is still null, so the null-conditional skips this.
                SetProperty(ref _operatorCode, value);
                (OkCommand as Command)?.ChangeCanExecute();
            }
        }

        public List<string> OperatorList
        {
            get => _operatorList;
            set => SetProperty(ref _operatorList, value);
        }

        public ICommand SelectNumberCommand
        {
            get;
            private set;
        }
        public ICommand ClearCommand
        {
            get;
            private set;
        }
        public ICommand CloseCommand
        {
            get;
            private set;
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #region Constructors
        public LoginViewModel(INavigation navigation, BlockDetailsModel blockDetails)
        {
            _navigation = navigation;
            _blockDetails = blockDetails;

            ShowProgressBar = false;
            // Replaces the null backing field with an empty string, so SelectNumber and Clear can
            // read _operatorCode.Length.
            OperatorCode = string.Empty;
            CreateOperatorList();
            // OK can run only when the code has exactly three characters; a null code compares as
            // not equal and disables it.
            OkCommand = new Command(Ok, () => OperatorCode?.Length == 3);
            OperatorTappedCommand = new Command<string>(OperatorTapped);
            SelectNumberCommand = new Command<string>(SelectNumber);
            ClearCommand = new Command(Clear);
            CloseCommand = new Command(Close);
        }
        #endregion

        #region Operator Code
        /// <summary>
        /// Declared async void because Command takes a plain action; DisplayMap does the work.
        /// </summary>
        private async void Ok()
        {
            Beldalor.Utils.Metrics.TrackEvent("Operator OK tapped", "OperatorCode", OperatorCode);
            await DisplayMap(OperatorCode);
        }

        private async void OperatorTapped(string value)
        {
            Beldalor.Utils.Metrics.TrackEvent("OperatorTapped", "value", value);
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }
            if (value.Equals(_userCode))
            {
                // Enter manually
                IsOperatorListAvailable = false;
                return;
            }
            // Entries have the form "ID\nName", so the part before the newline is the code;
            // "999\nGuest" yields "999".
            var operatorInput = value.Split("\n");
            var opCode = operatorInput[0];
            _ = operatorInput[1];
            await DisplayMap(opCode);
        }

        private async Task DisplayMap(string operatorCode)
        {
            Beldalor.Utils.Metrics.TrackEvent("Displaying the map.", "BlockID", _blockDetails.BlockID);
            // The progress view is shown before the shift prompt so the block ID is visible while
            // the user answers.
            ShowProgressBar = true;
            PrimaryProgressMessage = AppResources.LoadingBlock + ": " + _blockDetails.BlockID;
            SecondaryProgressMessage = AppResources.Initializing;

            // The answer is true for Yes and is sent along with the code.
            var answer = await Application.Current.MainPage.DisplayAlert(AppResources.NewShift, AppResources.StartNewShift, AppResources.Yes, AppResources.No);

            // The code is parsed as an unsigned number, so "007" is sent as 7.
            TorteVoService.Instance.SendOperatorStartCode(uint.Parse(operatorCode), answer);

            // Progress<string> raises ProgressChanged through the context captured at creation, so
            // each message LoadBlockModel reports replaces the secondary text.
            var progress = new Progress<string>();
            progress.ProgressChanged += (progSender, progMessage) =>
            {
                SecondaryProgressMessage = progMessage;
            };
            var blockModel = await AppModel.Instance.BlockManagementService.LoadBlockModel(_blockDetails, progress);

            var mapPage = new MapPage(blockModel);

            // This page is popped without animation and without waiting, then the map page is
            // pushed modally.
            _ = _navigation.PopAsync(false);
            await _navigation.PushModalAsync(mapPage);
        }
        #endregion

        #region Numpad
        private void SelectNumber(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }
            // Digits stop at three characters: "12" plus "3" gives "123", and further taps are
            // ignored.
            if (_operatorCode.Length >= 3)
            {
                return;
            }
            OperatorCode = OperatorCode + value;
        }

        private void Clear()
        {
            if (OperatorCode.Length <= 0 || string.IsNullOrWhiteSpace(_operatorCode))
            {
                return;
            }
            // Drops the last character, so "123" becomes "12" and a single character becomes
            // empty.
            OperatorCode = _operatorCode.Length == 1
                            ? string.Empty
                            : _operatorCode.Remove(_operatorCode.Length - 1);
        }

        private async void Close()
        {
            _ = await _navigation.PopAsync();
        }
        #endregion

        private void CreateOperatorList()
        {
            // The flag stays false unless at least one operator with both ID and Name is read.
            IsOperatorListAvailable = false;
            var operators = GetOperatorsList();
            if (operators == null || operators.Count == 0)
            {
                return;
            }
            foreach (var op in operators)
            {
                if (string.IsNullOrWhiteSpace(op.ID) || string.IsNullOrWhiteSpace(op.Name))
                {
                    continue;
                }
                OperatorList.Add(op.ID + "\n" + op.Name);
            }
            if (OperatorList.Count > 0)
            {
                // Guest and the manual-entry item are added only after a real operator. With none,
                // the list stays hidden and the numpad is the only way in.
                OperatorList.Add("999\nGuest");
                OperatorList.Add(_userCode);
                IsOperatorListAvailable = true;
            }
        }
        private List<Operator> GetOperatorsList()
        {
            // Returns null when the folder is missing or holds no file named operators.xml in any
            // letter case; the first match is used.
            if (!Directory.Exists(LocalStorageConstants.PublicFolderPath))
            {
                return null;
            }
            var files = Directory.GetFiles(LocalStorageConstants.PublicFolderPath);
            List<Operator> list = null;
            foreach (var f in files)
            {
                if (!Path.GetFileName(f).ToLowerInvariant().Equals("operators.xml"))
                {
                    continue;
                }
                // Each Operator element in the document becomes one entry built from its ID and
                // Name child values.
                list = XDocument.Load(f).Descendants("Operator")
                                    .Select(op => new Operator
                                    {
                                        ID = op.Element("ID").Value,
                                        Name = op.Element("Name").Value
                                    }).ToList();
                break;
            }
            return list;
        }


        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        bool SetProperty<T>(ref T dataMember, T value, [CallerMemberName] string propertyName = null)
        {
            // Equal values return false without raising PropertyChanged. CallerMemberName fills in
            // the calling property's name, such as "OperatorCode".
            if (Equals(dataMember, value))
            {
                return false;
            }
            dataMember = value;
            OnPropertyChanged(propertyName);
            return true;
        }
        #endregion
    }
}
