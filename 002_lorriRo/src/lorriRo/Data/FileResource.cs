/*
 * Keeps a static registry that maps each normalized file path to a single FileResource, which
 * holds the list of consumers of that file. GetOrCreateFileResource either adds the caller to the
 * existing entry or builds a new one, and the constructor registers itself. DisableUsage and
 * EnableUsage call every user, catching each user's exception so the others still run. Two static
 * lists record corrupted files by name or path, with no duplicates, and EnableUsage clears a
 * resource's filename from the corrupted-resource list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace lorriRo.Data
{
    public class FileResource
    {
        /// <summary>
        /// Keys are always paths after strrep, so lookups must normalize the same way before
        /// searching.
        /// </summary>
        public static Dictionary<string, FileResource> RegisteredFileResources = new Dictionary<string, FileResource>();

        public static List<string> CorruptedResourceFiles = new List<string>();

        public static List<string> OtherCorruptedDataFiles = new List<string>();

        public static void RegisterOtherCorruptedFile(string filepath)
        {
            if (!OtherCorruptedDataFiles.Contains(filepath))
            {
                OtherCorruptedDataFiles.Add(filepath);
            }
        }

        public static void RegisterCorruptedResourceFile(FileResource rf)
        {
            if (rf != null)
            {
                // Corruption is recorded by Filename, the name derived from Filepath, not by the
                // full path, so resources with equal names share one entry.
                RegisterCorruptedResourceFile(rf.Filename);
            }
        }

        public static void RegisterCorruptedResourceFile(string filename)
        {
            if (!CorruptedResourceFiles.Contains(filename))
            {
                CorruptedResourceFiles.Add(filename);
            }
        }

        public string Filename
        {
            get
            {
                return mFilename;
            }
            private set
            {
                mFilename = value;
            }
        }

        public string Filepath
        {
            get
            {
                return mFilepath;
            }
            set
            {
                mFilepath = value;
                // Setting Filepath is the only place Filename is assigned, which keeps the two in
                // step.
                Filename = Utilities.Paths.GetFileNameFromPath(value);
            }
        }

        // Keeps track of who is using this resource, so that they can be
        // disabled or re-enabled when the file changes.
        public List<IFileResourceUser> Users = new List<IFileResourceUser>();



        public static FileResource GetOrCreateFileResource(string filepath, IFileResourceUser user)
        {
            FileResource f;
            // The path is normalized first, so "a\b" and "a/b" find the same entry.
            if (RegisteredFileResources.TryGetValue(strrep(filepath), out f))
            {
                if (!f.Users.Contains(user))
                {
                    Log.Info("Returning resource {0} to user {1} for {2}", f.Users.Count, user, filepath);
                    f.AddUser(user);
                    return f;
                }
                // Reached when the user is already listed, so the existing resource is returned
                // without adding it again.
                Log.Warn("Returning an existing resource to a new user with only {0} users total. User: {1} filepath: {2}", f.Users.Count, user, filepath);
                return f;
            }
            else
            {
                // No registry insert here, because the constructor adds the new instance itself.
                f = new FileResource(filepath, user);
                return f;
            }
            
        }

        public static FileResource GetFileResource(string filepath)
        {
            if (!string.IsNullOrEmpty(filepath))
            {
                FileResource f;
                // When the key is missing, TryGetValue leaves f null, so the caller gets null.
                RegisteredFileResources.TryGetValue(strrep(filepath), out f);
                return f;
            }
            return null;
        }

        /// <summary>
        /// Converts backslashes to slashes, then collapses "//" to "/"; for example "a\b//c"
        /// becomes "a/b//c" and then "a/b/c".
        /// </summary>
        static string strrep(string path)
        {
            bool hasBackslash;
            if ((hasBackslash = path.Contains("\\")))
            {
                path = path.Replace("\\", "/");
            }
            if (path.Contains("//"))
            {
                path = path.Replace("//", "/");
            }
            return path;
        }
        private string mFilename;
        private string mFilepath;

        private FileResource(string filepath, IFileResourceUser user)
        {

            filepath = strrep(filepath);

            // Goes through the property setter so Filename is filled in as well.
            Filepath = filepath;
            // A null user is allowed and gives a registered resource with no users.
            if (user != null)
            {
                Users.Add(user);
            }

            // Removing the old entry first is needed because Dictionary.Add throws on a duplicate
            // key.
            if (RegisteredFileResources.ContainsKey(filepath))
            {
                Log.Warn("Replacing the same resource: {0}, this is bad", filepath);
                RegisteredFileResources.Remove(filepath);
            }

            RegisteredFileResources.Add(filepath, this);
        }

        public override string ToString()
        {
            return "FileResource " + Filepath + " " + Users.Count + (Users.Count == 0 ? "" : " user " + Users[0]) + " ";
        }

        public void AddUser(IFileResourceUser user)
        {
            if (Users.Contains(user))
            {
                Log.Warn("Tried to add a user that's already in the list: {0}", user);
                return;
            }
            Users.Add(user);
            var tempnouse = Users.Count;
            // Equality means the warning fires once, when the tenth user is added, not for every
            // later user.
            if (tempnouse == 10)
            {
                Log.Warn("More than ten users to one resource: Resource {0} User {1}", this, user);
            }
        }

        public void RemoveUser(IFileResourceUser user)
        {
            if (Users.Contains(user))
            {
                Users.Remove(user);
            }
        }
        
        public void DisableUsage()
        {
            // Walking backwards keeps earlier indexes valid if a user removes itself from Users
            // during Disable.
            for (var i = Users.Count - 1; i >= 0; i--)
            {
                var temp = Users[i];
                try
                {
                    temp.Disable();
                }
                catch (Exception ex)
                {
                    Log.Error("Failed to disable: {0} | Exception {1}", temp, ex);
                }
            }
        }

        // <returns>True if any user of this resource is enabled</returns>
        public bool IsEnabled
        {
            // Returns false when there are no users.
            get
            {
                foreach (var u in Users)
                {
                    if (u.IsEnabled)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public void EnableUsage()
        {
            // The corruption mark is cleared before users are notified, so they see the file as
            // usable again.
            if (CorruptedResourceFiles.Contains(Filename))
            {
                CorruptedResourceFiles.Remove(Filename);
            }

            for (var i = Users.Count - 1; i >= 0; i--)
            {
                var temp = Users[i];
                try
                {
                    // OnResourceUpdated runs before Enable; if it throws, that user is not enabled
                    // and the loop moves on.
                    temp.OnResourceUpdated();
                    temp.Enable();
                }
                catch (Exception ex)
                {
                    Log.Error("Failed to enable: {0} | Exception {1}", temp, ex);
                }
            }
        }

        public bool FileExists()
        {
            // Checks the full normalized path, not just the file name.
            return Utilities.Paths.FileExists(Filepath);
        }
    }
}
