/*
 * Drives the main window. The constructor lists fixed drives that have a disk model, builds one
 * DiskModelViewModel per drive with C: first, sizes the window and picks the HORM toggle command
 * from the current HORM state. The toggle swaps its own command between CheckHorm and DisableHorm
 * and hides or shows the per-disk switches, so the next click runs the opposite action. OK runs
 * EnableHorm when the toggle is on and ChangeUwf otherwise; a Yes answer ends in hibernation or a
 * restart and the application closes, while a No answer keeps the window open. Cancel asks before
 * it discards touched switches.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Microsoft.Win32;

using UwfChangeTool.Commands;
using UwfChangeTool.Interfaces;
using UwfChangeTool.Properties;
using UwfChangeTool.Services;

namespace UwfChangeTool.ViewModels
{
    /// <summary>
    /// MainWindowViewModel class
    /// </summary>
    public sealed class MainWindowViewModel : INotifyPropertyChanged
    {
        #region Private Fields

        private ICommand _clickCancel;
        private ICommand _clickHorm;
        private ICommand _clickOk;
        /// <summary>
        /// One instance, created in the constructor and handed to every DiskModelViewModel, so all
        /// disks share it.
        /// </summary>
        private DiskControl _diskControl;
        private Visibility _progressVisibility;
        /// <summary>
        /// Backing field for IsCheckedHorm. The constructor writes it directly, so no change
        /// notification is raised for the initial value.
        /// </summary>
        private bool isCheckedHorm;
        private bool _isHormEnabledVisible;
        private Visibility _cancelButtonVisibility;
        private bool _clickHormEnabled;
        private Visibility _okButtonVisibility;
        private Visibility _hormVisibility;

        #endregion Private Fields

        #region Public Properties

        public ObservableCollection<DiskModelViewModel> DiskModels { get; set; } = new ObservableCollection<DiskModelViewModel>();

        #endregion Public Properties

        #region Public Constructors

        public MainWindowViewModel()
        {
            CheckReadOnlyMediaMode();

            _diskControl = new DiskControl();

            var drives = Directory.GetLogicalDrives();
            var diskCount = 0;
            foreach (var drive in drives)
            {
                var dInfo = new DriveInfo(drive);
                // Only fixed drives become disks; removable, optical and network drives are
                // ignored here.
                if (dInfo.DriveType != DriveType.Fixed) continue;

                // (e.g.) C：\ => C：
                var drivename = drive.Remove(2);
                var model = _diskControl.GetDiskModel(drivename);
                if (model == null)
                {
                    // A drive with no model is skipped; the scan goes on with the next drive.
                    continue;
                }

                var vm = new DiskModelViewModel(model, _diskControl);

                // C: is inserted at index 0, so it comes first whatever its place in
                // GetLogicalDrives; the other disks keep scan order.
                if (vm.DiskName == "C:")
                {
                    DiskModels.Insert(0, vm);
                }
                else
                {
                    DiskModels.Add(vm);
                }
                diskCount++;
            }

            // diskCount counts only drives that got a model, so skipped drives do not widen the
            // window.
            ResizeWindow(diskCount);

            // When HORM is already on, the toggle starts ticked and its command disables HORM.
            // Otherwise it starts unticked and its command runs the checks before enabling.
            if (NativeMethods.UwfGetHorm())
            {
                ClickHorm = new DelegateCommand(new Action(DisableHorm));
                isCheckedHorm = true;
            }
            else
            {
                ClickHorm = new DelegateCommand(new Action(CheckHorm));
                isCheckedHorm = false;
            }

            // The progress indicator stays collapsed until DisableHorm starts the background task.
            ProgressVisibility = Visibility.Collapsed;
            ClickHormEnabled = true;

            ClickOk = new DelegateCommand(new Action(OkWindow));
            ClickCancel = new DelegateCommand(new Action(CloseWindow));

            IsHormEnabledVisible = false;
        }

        #endregion Public Constructors

        #region Public Events

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion Public Events

        #region Public Properties

        public Visibility CancelButtonVisibility
        {
            get { return _cancelButtonVisibility; }
            set
            {
                _cancelButtonVisibility = value;
                NotifyPropertyChanged(nameof(CancelButtonVisibility));
            }
        }

        public ICommand ClickCancel
        {
            get { return _clickCancel; }
            set
            {
                _clickCancel = value;
                NotifyPropertyChanged(nameof(ClickCancel));
            }
        }

        public ICommand ClickHorm
        {
            get { return _clickHorm; }
            set
            {
                _clickHorm = value;
                NotifyPropertyChanged(nameof(ClickHorm));
            }
        }

        public bool ClickHormEnabled
        {
            get { return _clickHormEnabled; }
            set
            {
                _clickHormEnabled = value;
                NotifyPropertyChanged(nameof(ClickHormEnabled));
            }
        }

        public ICommand ClickOk
        {
            get => _clickOk;

            set
            {
                _clickOk = value;
                NotifyPropertyChanged(nameof(ClickOk));
            }
        }

        public bool IsCheckedHorm
        {
            get => isCheckedHorm;

            set
            {
                isCheckedHorm = value;
                NotifyPropertyChanged(nameof(IsCheckedHorm));
            }
        }

        public Visibility OkButtonVisibility
        {
            get { return _okButtonVisibility; }
            set
            {
                _okButtonVisibility = value;
                NotifyPropertyChanged(nameof(OkButtonVisibility));
            }
        }

        public Visibility ProgressVisibility
        {
            get { return _progressVisibility; }
            set
            {
                _progressVisibility = value;
                NotifyPropertyChanged(nameof(ProgressVisibility));
            }
        }

        public Visibility HormVisibility
        {
            get { return _hormVisibility; }
            set
            {
                _hormVisibility = value;
                NotifyPropertyChanged(nameof(HormVisibility));
            }
        }

        public bool IsHormEnabledVisible
        {
            get => _isHormEnabledVisible;
            set
            {
                _isHormEnabledVisible = value;
                NotifyPropertyChanged(nameof(IsHormEnabledVisible));
            }
        }
        #endregion Public Properties

        #region Private Methods

        /// <summary>
        /// Checks if media is in Read-Only mode or not.
        /// </summary>
        private static void CheckReadOnlyMediaMode()
        {
            // A fixed en-US culture makes parsing the build string independent of the user's
            // regional settings.
            CultureInfo culture = new CultureInfo("en-US");
            var majorVersionVal = Registry.GetValue(
                "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "CurrentMajorVersionNumber", 0);

            var buildNumVal = Registry.GetValue(
                "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "CurrentBuildNumber", "none");

            // The check runs only when the major version is 10 and the build number is at least
            // 19044; on other systems the method returns without checking. Example: major 10 with
            // build "19045" runs the check, and build "18363" skips it.
            if ((majorVersionVal as int?) == 10 && int.Parse(buildNumVal as string, culture) >= 19044)
            {
                int? readOnlyVal = Registry.GetValue(
                    "HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\uwfvol\\Parameters\\Static\\CopyV",
                    "OverlayFlags",
                    0) as int?;

                // A missing OverlayFlags value reads as 0 and a non-integer one as null. Both
                // count as not 4, so they show the error and request shutdown.
                if (readOnlyVal.GetValueOrDefault() != 4)
                {
                    MessageBox.Show(Resources.CheckReadOnlyMediaMode,
                                "Error",
                                MessageBoxButton.OK,
                                MessageBoxImage.Hand,
                                MessageBoxResult.OK,
                                MessageBoxOptions.DefaultDesktopOnly);

                    Application.Current.Shutdown();
                }
            }
        }

        /// <summary>
        /// <para>If the HORM is enabled, do nothing and return true.</para>
        /// <para>If the HORM is disabled, requests executable status to be confirmed by the dedicated API.</para>
        /// <para>If not available, returns false.</para>
        /// <para>If available, restarts while displaying a specific dialog.</para>
        /// </summary>
        /// <returns>returns false (when HORM cannot be enabled)</returns>
        private static bool EnableHorm()
        {
            bool result = true;

            if (NativeMethods.UwfGetHorm())
            {
                result = true;
            }
            else
            {
                // A No answer returns false, so OkWindow keeps the window open and nothing is
                // changed.
                if (MessageBox.Show(Resources.ConfirmEnableHorm, "Warning", MessageBoxButton.YesNo,
                        MessageBoxImage.Exclamation) == MessageBoxResult.No)
                {
                    result = false;
                }
                else
                {
                    if (!NativeMethods.UwfEnableHorm())
                    {
                        MessageBox.Show(Resources.ErrorHorm, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                        result = false;
                    }
                    else
                    {
                        // After HORM is enabled, shutdown -h hibernates the machine. The method
                        // returns true without waiting for the process, and OkWindow then closes
                        // the application.
                        using (Process p = new Process())
                        {
                            p.StartInfo.FileName = "shutdown";
                            p.StartInfo.Arguments = "-h";
                            p.Start();
                        }
                    }
                }
            }

            return result;
        }

        private static bool IsExistRemovableDisk()
        {
            bool isExist = false;

            Directory.GetLogicalDrives();

            // Ejects through DriveEject.EjectSDCard and then rescans. Any drive still not of type
            // Fixed counts, whether removable, optical, network or unknown, so the result is true
            // if at least one remains.
            DriveEject.EjectSDCard();

            var drives = Directory.GetLogicalDrives();
            foreach (var drive in drives)
            {
                var dInfo = new DriveInfo(drive);
                if (dInfo.DriveType != DriveType.Fixed)
                {
                    isExist = true;
                }
            }

            return isExist;
        }

        /// <summary>
        /// Returns true only if every logical drive, not just fixed ones, answers UwfGetNextVolume
        /// with true and is reported protected; with no drives it returns true. Example: C:
        /// protected and D: not gives false, and E: is never checked because the loop stops at D:.
        /// </summary>
        private static bool IsProtectAllVolumes()
        {
            bool result = true;
            bool foundUnprotected = false;

            var drives = Directory.GetLogicalDrives();
            foreach (var drive in drives)
            {
                bool isProtected = false;

                // (e.g.) C：\ => C：
                var ret = NativeMethods.UwfGetNextVolume(drive.Remove(2), ref isProtected);

                if (!ret)
                {
                    result = false;
                    foundUnprotected = true;
                }

                if (!isProtected)
                {
                    result = false;
                    foundUnprotected = true;
                }

                // found the first drive non-protected then do not need to check remain drives.
                if (foundUnprotected)
                {
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Widths: 0 or 1 disk gives 380; 2 gives 60 + 360 + 60 = 480; 3 gives 660; 4 gives 840.
        /// Five or more leave the current width unchanged. It uses Application.Current.MainWindow,
        /// which must already exist when this view model is built.
        /// </summary>
        private static void ResizeWindow(int contentsCount)
        {
            if (contentsCount <= 1)
            {
                Application.Current.MainWindow.Width = 380;
                return;
            }

            if (contentsCount < 5)
            {
                Application.Current.MainWindow.Width = 60 + 180 * contentsCount + 60;
            }
        }

        /// <summary>
        /// The result is false only when the user answers No. If nothing changed or the filter is
        /// already off with every disk unticked, it returns true and the caller closes the window.
        /// </summary>
        private bool ChangeUwf()
        {
            bool result = true;
            if (IsSwitchChanged())
            {
                bool skipApply = false;

                // Any ticked disk means the filter will end up on, so the general confirmation is
                // used. With no disk ticked, the disabling question is asked only if
                // UwfGetCurrentFilter reports the filter currently on.
                if (IsCheckedSwitch())
                {
                    if (MessageBox.Show(Resources.ChangeUwf, "Warning", MessageBoxButton.YesNo,
                        MessageBoxImage.Exclamation) == MessageBoxResult.No)
                    {
                        result = false;
                        skipApply = true;
                    }
                }
                else
                {
                    if (NativeMethods.UwfGetCurrentFilter())
                    {
                        if (MessageBox.Show(Resources.DisableUwf, "Warning", MessageBoxButton.YesNo,
                            MessageBoxImage.Exclamation) == MessageBoxResult.No)
                        {
                            result = false;
                            skipApply = true;
                        }
                    }
                    else
                    {
                        // Since the UWF filter was initially disabled,
                        // do not perform the Filter disable process, do not restart the system officially,
                        // and if the result value is returned true.
                        // (False is returned for users who actively cancel)
                        result = true;
                        skipApply = true;
                    }
                }

                if (!skipApply)
                {
                    var isProtected = false;
                    // Every disk applies its state, changed or not, so untouched ticked disks are
                    // protected again and untouched unticked ones unprotected again. Example: C:
                    // ticked and D: unticked gives isProtected true, so the system is optimised
                    // and the filter enabled.
                    foreach (var vm in DiskModels)
                    {
                        vm.ApplyChange(ref isProtected);
                    }

                    if (isProtected)
                    {
                        NativeMethods.UwfOptimizeSystem();
                        NativeMethods.UwfEnableFilter();
                    }
                    else
                    {
                        NativeMethods.UwfDisableFilter();
                    }

                    // The restart is requested on both branches, before the caller closes the
                    // application.
                    NativeMethods.UwfRestartSystem();

                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Runs when the toggle is ticked while its command is CheckHorm. Either failed
        /// precondition unticks the toggle and leaves the command as CheckHorm. Passing both swaps
        /// the command to DisableHorm and hides every disk switch.
        /// </summary>
        private void CheckHorm()
        {
            // The removable check runs first, so its warning is the one shown when both conditions
            // fail.
            if (IsExistRemovableDisk())
            {
                MessageBox.Show(Resources.WarningRemovableDisk, "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation);

                IsCheckedHorm = false;
                return;
            }

            if (!IsProtectAllVolumes())
            {
                MessageBox.Show(Resources.WarningProtectAllDisk, "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation);

                IsCheckedHorm = false;
                return;
            }

            ClickHorm = new DelegateCommand(new Action(DisableHorm));

            foreach (var vm in DiskModels)
            {
                vm.HideSwitch();
            }
        }

        private void CloseWindow()
        {
            // Confirmation is asked only when a switch was touched; a No answer keeps the window
            // open.
            if (IsSwitchChanged())
            {
                if (MessageBox.Show(Resources.ConfirmCancel, "Information", MessageBoxButton.YesNo,
                        MessageBoxImage.Question) == MessageBoxResult.No)
                {
                    return;
                }
            }

            Application.Current.Shutdown();
        }

        /// <summary>
        /// Runs when the toggle is clicked while its command is DisableHorm. If HORM is on, No
        /// re-ticks the toggle and keeps this command, while Yes hides OK and Cancel, shows
        /// progress, disables the toggle and starts TaskDisableHorm on a worker thread. If HORM is
        /// off, nothing was enabled yet, so only the disk switches are shown again.
        /// </summary>
        private void DisableHorm()
        {
            if (NativeMethods.UwfGetHorm())
            {
                if (MessageBox.Show(Resources.ConfirmDisableHorm, "Warning", MessageBoxButton.YesNo,
                        MessageBoxImage.Exclamation) == MessageBoxResult.No)
                {
                    IsCheckedHorm = true;
                    return;
                }
                else
                {
                    ProgressVisibility = Visibility.Visible;
                    OkButtonVisibility = Visibility.Collapsed;
                    CancelButtonVisibility = Visibility.Collapsed;
                    ClickHormEnabled = false;

                    Task.Run(() => TaskDisableHorm());
                }
            }
            else
            {
                foreach (var vm in DiskModels)
                {
                    vm.ShowSwitch();
                }
            }

            // This line runs after the background task starts or after the switches are shown, so
            // the command flips to CheckHorm before TaskDisableHorm ends. On failure that task
            // sets it back to DisableHorm.
            ClickHorm = new DelegateCommand(new Action(CheckHorm));
        }

        /// <summary>
        /// True if at least one disk is ticked; false for an empty list.
        /// </summary>
        private bool IsCheckedSwitch()
        {
            bool isCheckedSwitch = false;
            foreach (var vm in DiskModels)
            {
                if (vm.IsChecked)
                    isCheckedSwitch = true;
            }

            return isCheckedSwitch;
        }

        /// <summary>
        /// True if any disk's switch was touched since startup, even if it was set back to its
        /// first state.
        /// </summary>
        private bool IsSwitchChanged()
        {
            bool isChangedSwitch = false;
            foreach (var vm in DiskModels)
            {
                if (vm.IsChanged)
                    isChangedSwitch = true;
            }

            return isChangedSwitch;
        }

        private void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// With the toggle ticked only EnableHorm runs and the disk switches are ignored; otherwise
        /// ChangeUwf applies them. A false result from either keeps the window open. A true result
        /// closes the application, including when EnableHorm finds HORM already on.
        /// </summary>
        private void OkWindow()
        {
            bool keepOpen = false;
            if (IsCheckedHorm)
            {
                if (!EnableHorm())
                {
                    keepOpen = true;
                }
            }
            else
            {
                if (!ChangeUwf())
                {
                    keepOpen = true;
                }
            }

            if (!keepOpen)
            {
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Runs on a worker thread. If disabling fails, it reports the error, gives the window
        /// back with the toggle still running DisableHorm, and leaves without restarting.
        /// </summary>
        private void TaskDisableHorm()
        {
            if (!NativeMethods.UwfDisableHorm())
            {
                MessageBox.Show(Resources.ErrorHorm, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);

                ProgressVisibility = Visibility.Collapsed;
                OkButtonVisibility = Visibility.Visible;
                CancelButtonVisibility = Visibility.Visible;
                ClickHormEnabled = true;
                ClickHorm = new DelegateCommand(new Action(DisableHorm));
                IsCheckedHorm = true;
                return;
            }

            // On success the buttons and switches are restored before the restart is launched.
            ProgressVisibility = Visibility.Collapsed;
            OkButtonVisibility = Visibility.Visible;
            CancelButtonVisibility = Visibility.Visible;
            ClickHormEnabled = true;

            foreach (var vm in DiskModels)
            {
                vm.ShowSwitch();
            }

            // Executes a command with a separate process and shuts down without a dialog.
            using (Process p = new Process())
            {
                p.StartInfo.FileName = "shutdown";
                // -r -t 0 restarts at once with no delay; the process is not waited for.
                p.StartInfo.Arguments = "-r -t 0";
                p.Start();
            }
        }

        #endregion Private Methods

        #region Structures

        public struct DeviceInfo
        {
            public string PropertyName;
            public string value;
        }

        #endregion Structures
    }
}
