#region

using System;
using System.IO;
#endregion
namespace USBInfo
{
    public class GetLabels
    {
        // Windows gives the volume label itself; Mono on Linux gives the mount point, named after the label.
        public string drv(string label)
        {
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                if (drive.IsReady && Path.GetFileName(drive.VolumeLabel) == label)
                {
                    return drive.RootDirectory.FullName.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                }
            }
            return "Volume Label not found";
        }
    }
}
