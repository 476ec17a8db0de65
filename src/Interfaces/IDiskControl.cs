/*
 * Looks up a drive's disk model and turns its protection on or off.
 */
namespace UwfChangeTool.Interfaces
{
    public interface IDiskControl
    {
        IDiskModel GetDiskModel(string driveLetter);

        bool ProtectVolume(string driveLetter);

        bool UnprotectVolume(string driveLetter);
    }
}
