/*
 * Describes per-disk display values; switch visibility uses the WPF Visibility type, hence the
 * System.Windows import.
 */
using System.Windows;

namespace UwfChangeTool.Interfaces
{
    public interface IDiskModel
    {
        string DiskImage { get; set; }

        string DiskName { get; set; }

        bool IsChanged { get; set; }

        bool IsChecked { get; set; }

        string SwitchStatus { get; set; }

        Visibility SwitchVisibility { get; set; }
    }
}
