using System.IO;

namespace SingleInstance
{
    /// <summary>
    /// Same values as lorriRo.Utils.PathType; the two types are separate, so values must be
    /// converted by number.
    /// </summary>
    public enum PathType
    {
        File = 0,
        DirectoryIfNoExtension = 1,
        DontAssumeFileOrDirectory = 2,
        Directory = 3,
        DirectoryOrParentIfHasExtension = 4,
        DirectoryOfFilePath = 5,
    }
}
