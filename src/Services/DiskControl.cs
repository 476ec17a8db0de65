/*
 * Reads and changes protection for a drive through NativeMethods. GetDiskModel turns the filter,
 * volume and Horm states into a DiskModel with an icon path, On/Off text and a visibility.
 * ProtectVolume and UnprotectVolume switch protection, treating "C:" as a request for all volumes.
 */
using UwfChangeTool.Interfaces;
using System.Windows;
using UwfChangeTool.Models;

namespace UwfChangeTool.Services
{
    public sealed class DiskControl : IDiskControl
    {
        public IDiskModel GetDiskModel(string driveLetter)
        {
            // 呼叫 UwfGetNextFilter() 和 UwfGetNextVolume() 來取得狀態
            // NativeMethods.UwfGetNextFilter() 傳回 True，且 NativeMethods.UwfGetNextVolume(DriveLetter, ref isProtected) 取得 isProtected 為 True 時才算受保護
            bool isNextFilterEnabled = NativeMethods.UwfGetNextFilter();
            // isProtected starts false, so if UwfGetNextVolume leaves it unset the drive is
            // reported unprotected; only the ref value is used, not the call's return value.
            bool isProtected = false;
            NativeMethods.UwfGetNextVolume(driveLetter, ref isProtected);
            string imagePath = null;
            bool isDiskProtected = false;
            string statusMessage = null;
            // Example: filter true and volume false gives DiskUnprotected.png, isDiskProtected
            // false and "Off".
            if (isNextFilterEnabled && isProtected)
            {
                imagePath = "Resources\\Images\\DiskProtected.png";
                isDiskProtected = true;
                statusMessage = "On";

            }
            else
            {
                imagePath = "Resources\\Images\\DiskUnprotected.png";
                isDiskProtected = false;
                statusMessage = "Off";
            }
            // When UwfGetHorm returns true the model's visibility is Hidden, otherwise Visible;
            // this is independent of the protection state above.
            Visibility visibility = Visibility.Visible;
            //Hormpassthrough
            if (NativeMethods.UwfGetHorm() == true)
            {
                visibility = Visibility.Hidden;
            }
            else
            {
                visibility = Visibility.Visible;
            }
            return new DiskModel(imagePath, driveLetter, visibility, isDiskProtected, statusMessage);
        }
        public bool ProtectVolume(string driveLetter)
        {
            bool result = true;
            // The match is exact and case-sensitive: "C:" takes the all-volumes call, while "c:"
            // or "C:\" go to UwfProtectVolume for that one drive. The result is false only when
            // the chosen native call returns false.
            if (driveLetter == "C:")
            {
                //All volume will be process since the uwfcontrol needed
                if (!NativeMethods.UwfProtectAllVolumes())
                {
                    result = false;
                }
            }
            else
            {
                if (!NativeMethods.UwfProtectVolume(driveLetter))
                {
                    result = false;
                }
            }
            return result;
        }

        public bool UnprotectVolume(string driveLetter)
        {
            bool result = true;
            // Mirrors ProtectVolume: exactly "C:" unprotects all volumes, any other string only
            // that drive.
            if (driveLetter == "C:")
            {
                //All volume will be process since the uwfcontrol needed
                if (!NativeMethods.UwfUnprotectAllVolumes())
                {
                    result = false;
                }
            }
            else
            {
                if (!NativeMethods.UwfUnprotectVolume(driveLetter))
                {
                    result = false;
                }
            }
            return result;
        }
    }
}
