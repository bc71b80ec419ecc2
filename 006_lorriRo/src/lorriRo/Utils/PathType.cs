/*
 * Ways to interpret a path as a file or directory, some based on whether it has an extension.
 */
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
