/*
 * Wraps one disk model for binding. Each property reads and writes the shared IDiskModel and
 * raises PropertyChanged under its own name. Ticking or unticking the switch sets IsChanged and
 * swaps the picture and the On/Off text. ApplyChange later turns the ticked state into a protect
 * or unprotect call on the IDiskControl that the main window hands to every disk.
 */
using System.ComponentModel;
using UwfChangeTool.Interfaces;

namespace UwfChangeTool.ViewModels
{
    public sealed class DiskModelViewModel : INotifyPropertyChanged
    {
        #region Private Fields

        private readonly IDiskControl _diskControl;
        private readonly IDiskModel _diskModel;

        #endregion Private Fields

        public DiskModelViewModel(IDiskModel diskModel, IDiskControl diskControl)
        {
            _diskModel = diskModel;
            _diskControl = diskControl;
        }

        #region Public Events

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion Public Events

        #region Public Properties

        public string DiskImage
        {
            get => _diskModel.DiskImage;
            set
            {
                _diskModel.DiskImage = value;
                NotifyPropertyChanged(nameof(DiskImage));
            }
        }

        public string DiskName
        {
            get => _diskModel.DiskName;
            set
            {
                _diskModel.DiskName = value;
                NotifyPropertyChanged(nameof(DiskName));
            }
        }

        public bool IsChanged
        {
            get => _diskModel.IsChanged;
            set
            {
                _diskModel.IsChanged = value;
                NotifyPropertyChanged(nameof(IsChanged));
            }
        }

        public bool IsChecked
        {
            get => _diskModel.IsChecked;
            set
            {
                // IsChanged is set on every assignment, even one that repeats the current value,
                // so any touch of the switch counts as a pending change for the main window's
                // checks.
                IsChanged = true;

                if (value == true)
                {
                    DiskImage = "Resources\\Images\\DiskProtected.png";
                    SwitchStatus = "On";
                }
                else
                {
                    DiskImage = "Resources\\Images\\DiskUnprotected.png";
                    SwitchStatus = "Off";
                }

                // The model is written after DiskImage and SwitchStatus, so listeners get those
                // notifications before the one for IsChecked.
                _diskModel.IsChecked = value;
                NotifyPropertyChanged(nameof(IsChecked));
            }
        }

        public string SwitchStatus
        {
            get => _diskModel.SwitchStatus;
            set
            {
                _diskModel.SwitchStatus = value;
                NotifyPropertyChanged(nameof(SwitchStatus));
            }
        }

        public System.Windows.Visibility SwitchVisibility
        {
            get => _diskModel.SwitchVisibility;
            set
            {
                _diskModel.SwitchVisibility = value;
                NotifyPropertyChanged(nameof(SwitchVisibility));
            }
        }

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// Ticked disks are protected and unticked ones unprotected. isProtected is only ever set
        /// to true, never cleared. A single flag passed through a loop over all disks therefore
        /// ends true if any disk is ticked, even when that disk's ProtectVolume call failed; the
        /// return value carries the failure.
        /// </summary>
        public bool ApplyChange(ref bool isProtected)
        {
            bool result = true;

            if (IsChecked)
            {
                if (!_diskControl.ProtectVolume(_diskModel.DiskName))
                {
                    result = false;
                }
                isProtected = true;
            }
            else
            {
                result = _diskControl.UnprotectVolume(_diskModel.DiskName);
            }

            return result;
        }

        public void HideSwitch()
        {
            // Hidden keeps the switch's layout space, unlike Collapsed.
            SwitchVisibility = System.Windows.Visibility.Hidden;
        }

        public void ShowSwitch()
        {
            SwitchVisibility = System.Windows.Visibility.Visible;
        }

        #endregion Public Methods

        #region Private Methods

        private void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion Private Methods
    }
}
