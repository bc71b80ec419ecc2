namespace lorriRo
{
    /// <summary>
    /// Provides useful methods.
    /// Not all of these methods are necessarily used in this project.
    /// </summary>
    public static partial class Utilities
    {
        /// <summary>
        /// Provides methods for binary serialization.
        /// 
        /// A class or entire library can implement this interface
        /// to provide required methods for the BinarySerializer.
        /// 
        /// It's a similar concept to the JSON serializable interface.
        /// </summary>
        public interface IBinSerializable
        {
            /// <summary>
            /// Serializes the object.
            /// 
            /// A backup of the reader is made,
            /// and the reader will be reset to that backup after the object is serialized.
            /// </summary>
            /// <param name="writer">The writer.</param>
            void BinSerialize(System.IO.BinaryWriter writer);
            /// <summary>
            /// Deserializes into the object.
            /// 
            /// A backup of the reader is made,
            /// and the reader will be reset to that backup after the object is deserialized.
            /// </summary>
            /// <param name="reader">The reader.</param>
            void BinDeserialize(System.IO.BinaryReader reader);
        }
        /// <summary>
        /// Tells path helpers whether a string names a file, a directory, or the folder that
        /// contains a file. Each member's comment lists which example inputs fit that
        /// interpretation.
        /// </summary>
        public enum PathType
        {
            /// <summary>
            /// Classic file path that contains a filename and extension.
            /// 
            /// File: "./folder/file.txt" - Valid
            /// </summary>
            File,
            /// <summary>
            /// Tries to detect if the path is a file or directory.
            /// Gives priority to directories first, meaning that if it doesn't have an extension, it will be given as a directory path.
            /// 
            /// Directory: "./directory/" - Valid
            /// Directory: "./directory" - Valid
            /// File: "./directory/file.txt" - Invalid
            /// </summary>
            DirectoryIfNoExtension,
            /// <summary>
            /// Return a path exactly as it is, doesn't question if it's a file or directory.
            /// 
            /// Any relative path: "./file.txt" or "../directory" or ".\\file" - Valid
            /// Any absolute path: "C:\\directory" or "C:\\dir\\file.txt" - Valid
            /// </summary>
            DontAssumeFileOrDirectory,
            /// <summary>
            /// Assumes the path is a folder.
            /// 
            /// Valid: "./directory" or "C:\\directory"
            /// Invalid: "./file.txt" or "C:\\file.txt"
            /// </summary>
            Directory,
            /// <summary>
            /// Assumes the path is a directory unless an extension is defined. In which case it is a file.
            /// If it is a directory it will be treated as Directory.
            /// If it is a file it will be treated as DirectoryOfFilePath.
            /// 
            /// Valid: Anything
            /// </summary>
            DirectoryOrParentIfHasExtension,
            /// <summary>
            /// Assumes the path is a file path, and any extension the file path has will be dismissed and the folder returned.
            /// 
            /// Valid: "./many/directories/file.txt" or "./many/directories/"
            /// </summary>
            DirectoryOfFilePath
        }
    }
}
