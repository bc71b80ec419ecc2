using System;
using System.Runtime.InteropServices;

namespace lorriRo.Utils
{
    /// <summary>
    /// Safely ejects the removable drive that holds a path (Windows desktop): the volume is locked,
    /// dismounted, its removal allowed, and the media ejected, through kernel32's DeviceIoControl.
    /// </summary>
    public static class USBEject
    {
        private const uint GENERIC_READ = 0x80000000;
        private const uint GENERIC_WRITE = 0x40000000;
        private const uint FILE_SHARE_READ = 0x1;
        private const uint FILE_SHARE_WRITE = 0x2;
        private const uint OPEN_EXISTING = 3;
        private const uint FSCTL_LOCK_VOLUME = 0x00090018;
        private const uint FSCTL_DISMOUNT_VOLUME = 0x00090020;
        private const uint IOCTL_STORAGE_MEDIA_REMOVAL = 0x002D4804;
        private const uint IOCTL_STORAGE_EJECT_MEDIA = 0x002D4808;
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes,
            uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(IntPtr device, uint ioControlCode, byte[] inBuffer, int inBufferSize,
            byte[] outBuffer, int outBufferSize, out int bytesReturned, IntPtr overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Ejects the drive of path when path names a drive letter ("E:\..."); true when the media was ejected.
        /// </summary>
        public static bool EjectDriveIfNeeded(string path)
        {
            if (string.IsNullOrEmpty(path) || path.Length < 2 || path[1] != ':' || !char.IsLetter(path[0]))
                return false;

            IntPtr volume = CreateFile(@"\\.\" + char.ToUpper(path[0]) + ":", GENERIC_READ | GENERIC_WRITE,
                FILE_SHARE_READ | FILE_SHARE_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
            if (volume == INVALID_HANDLE_VALUE)
            {
                Log.Warn("Unable to open drive {0} to eject it (error {1}).", path[0], Marshal.GetLastWin32Error());
                return false;
            }

            try
            {
                int bytes;
                bool locked = false;
                for (int i = 0; i < 10 && !locked; i++)
                {
                    locked = DeviceIoControl(volume, FSCTL_LOCK_VOLUME, null, 0, null, 0, out bytes, IntPtr.Zero);
                    if (!locked)
                        System.Threading.Thread.Sleep(500);
                }
                if (!locked)
                {
                    Log.Warn("Unable to lock drive {0} to eject it; files on it may be open.", path[0]);
                    return false;
                }

                if (!DeviceIoControl(volume, FSCTL_DISMOUNT_VOLUME, null, 0, null, 0, out bytes, IntPtr.Zero))
                    return false;
                byte[] preventRemoval = new byte[] { 0 };
                DeviceIoControl(volume, IOCTL_STORAGE_MEDIA_REMOVAL, preventRemoval, 1, null, 0, out bytes, IntPtr.Zero);
                return DeviceIoControl(volume, IOCTL_STORAGE_EJECT_MEDIA, null, 0, null, 0, out bytes, IntPtr.Zero);
            }
            finally
            {
                CloseHandle(volume);
            }
        }
    }
}
