using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Serialization;

namespace lorriRo.Data
{
    /// <summary>
    /// Represents a type responsible for performing CRUD operations on a list of objects against an XML file in the local file system.
    /// </summary>
    /// <typeparam name="TEntity">The type of object this repository is returning.</typeparam>
    public class XmlFileRepository<TEntity> where TEntity : new()
    {
        private readonly XmlSerializer xmlSerializer;
        private readonly string filePath;
        private object lockObject = new object();
        private List<TEntity> items = new List<TEntity>(); 

        /// <summary>
        /// Creates a new <see cref="XmlFileRepository{TEntity}"/> instance.
        /// </summary>
        /// <param name="path">The file path containing the XML file.</param>
        public XmlFileRepository(string path)
        {
            xmlSerializer = new XmlSerializer(typeof(List<TEntity>));
            HasUsefulXmlSerializerConstructor(typeof(TEntity));

            filePath = path;
            // A missing or zero-length file is treated as an empty list rather than passed to the
            // deserializer, which would throw on empty input.
            if (IsUsableXmlFile(path))
            {
                try
                {
                    using (FileStream fs = File.OpenRead(path))
                    {
                        // The serializer was built for List<TEntity>, so the file's root must be a
                        // list of TEntity for this cast to succeed.
                        items = (List<TEntity>)xmlSerializer.Deserialize(fs);
                    }
                }
                catch (Exception)
                {
                    // Fallback to starting from scratch.
                    items = new List<TEntity>();

                    // Attempt to create the blank file for future use when no existing file would be overwritten.
                    if (!File.Exists(path))
                        WriteChanges();
                }
            }
            else
            {
                items = new List<TEntity>();
            }
        }

        private static void HasUsefulXmlSerializerConstructor(Type type)
        {
        }

        /// <summary>
        /// Saves the specified entity to this records file.
        /// </summary>
        /// <param name="entity">The entity to save.</param>
        public void Save(TEntity entity)
        {
            Lock.Execute(lockObject, "Save", () =>
            {
                // Contains uses TEntity's Equals, so by default a second save of the same
                // reference is ignored, while an equal-valued copy is added unless Equals is
                // overridden.
                if (items.Contains(entity) == false)
                {
                    items.Add(entity);
                }
            });
        }

        /// <summary>
        /// Deletes the specified entity from this records file.
        /// </summary>
        /// <param name="entity">The entity to delete.</param>
        /// <exception cref="System.InvalidOperationException">When the entity doesn't exist.</exception>
        public void Delete(TEntity entity)
        {
            Lock.Execute(lockObject, "Delete", () =>
            {
                // Equality follows the same Equals rule as Save; an unmatched entity throws
                // instead of being ignored.
                if (!items.Contains(entity))
                    throw new InvalidOperationException("Entity does not exist: " + entity.ToString());

                items.Remove(entity);
            });
        }

        /// <summary>
        /// Returns all items in this repository.
        /// </summary>
        public IEnumerable<TEntity> GetAll()
        {
            List<TEntity> result = null;
            // The copy is taken inside the lock so callers can enumerate the result while other
            // threads change the list.
            Lock.Execute(lockObject, "GetAll", () => result = items.ToList());
            return result;
        }

        /// <summary>
        /// Commits any outstanding changes to the harddrive immediately.
        /// </summary>
        public void CommitChanges()
        {
            Lock.Execute(lockObject, "CommitChanges", WriteChanges);
        }

        private static bool IsUsableXmlFile(string path)
        {
            return File.Exists(path) && new FileInfo(path).Length > 0;
        }

        /// <summary>
        /// File.Create truncates any existing file, so the whole list is rewritten each time.
        /// Callers other than the constructor go through the lock.
        /// </summary>
        private void WriteChanges()
        {
            using (FileStream fs = File.Create(filePath))
            {
                xmlSerializer.Serialize(fs, items);
            }
        }
    }
}
