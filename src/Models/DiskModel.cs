/*
 * Holds one disk's display state: image, name, switch text and visibility, a checked flag and a
 * change flag.
 */
using System.Windows;
using UwfChangeTool.Interfaces;

namespace UwfChangeTool.Models
{
    /// <summary>
    /// One fixed disk's state as read from UWF. IsChanged starts false.
    /// </summary>
    public sealed class DiskModel : IDiskModel
    {
        /// <summary>
        /// Takes every property except IsChanged; all properties stay settable afterward, and
        /// setting them raises no property-change notification, so a bound view won't refresh by
        /// itself.
        /// </summary>
        public DiskModel(string diskImage, string diskName, Visibility switchVisibility, bool isChecked, string switchStatus)
        {
            DiskImage = diskImage;
            DiskName = diskName;
            SwitchVisibility = switchVisibility;
            IsChecked = isChecked;
            SwitchStatus = switchStatus;
        }

        public string DiskImage { get; set; }

        public string DiskName { get; set; }

        public bool IsChanged { get; set; }

        public bool IsChecked { get; set; }

        public string SwitchStatus { get; set; }

        public Visibility SwitchVisibility { get; set; }
    }
}
