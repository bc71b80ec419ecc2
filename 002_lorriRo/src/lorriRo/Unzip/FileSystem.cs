/*
 * Names host file systems by fixed numeric codes from 0 to 20. Every member sets its value
 * explicitly, so reordering or inserting members never changes which name a stored number maps to.
 */
using System.IO.Compression;

namespace lorriRo.Unzip
{
    #region FileSystem enumeration

    public enum FileSystem
    {
        DOS = 0,
        Amiga = 1,
        OpenVMS = 2,
        Unix = 3,
        VMCMS = 4,
        Atari = 5,
        OS2 = 6,
        Mac = 7,
        ZSys = 8,
        CPM = 9,
        NTFS = 10,
        MVS = 11,
        VSE = 12,
        Acorn = 13,
        VFAT = 14,
        ALTMVS = 15,
        BeOS = 16,
        Tandem = 17,
        OS400 = 18,
        OSX = 19,
        Unused = 20,
    }

    #endregion
}
