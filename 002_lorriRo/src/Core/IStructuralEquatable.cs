using System.Collections;

namespace Core
{
    /// <summary>
    /// Defines methods to support the comparison of objects for structural
    /// equality.
    /// This interface is implemented by types that are compared by structure
    /// where its component values are compared.
    /// </summary>
    public interface IStructuralEquatable
    {
       
        /// <summary>
        /// Equal when the component values match under comparer, not by reference.
        /// </summary>
        bool Equals(object other, IEqualityComparer comparer);

        /// <summary>
        /// Must agree with Equals for the same comparer, so equal objects hash equally.
        /// </summary>
        int GetHashCode(IEqualityComparer comparer);
    }
}
