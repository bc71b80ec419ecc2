/*
 * Six named ways to treat a path as a file or directory.
 */
using System.IO;

namespace lorriRo.Utils
{
    public enum PathType
    {
        File,
        DirectoryIfNoExtension,
        DontAssumeFileOrDirectory,
        Directory,
        DirectoryOrParentIfHasExtension,
        DirectoryOfFilePath
    }
}
