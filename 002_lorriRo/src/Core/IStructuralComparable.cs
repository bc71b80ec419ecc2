using System.Collections;

namespace Core
{
    /// <summary>
    /// Supports the structural comparison of collection objects.
    /// This interface is implemented by types that can be compared
    /// structurally, that is, types that represent structures whose
    /// component values can be compared.
    /// </summary>
    public interface IStructuralComparable
    {
      
        /// <summary>
        /// Orders this object against other, using comparer for each component value; the sign of
        /// the result gives the order.
        /// </summary>
        int CompareTo(object other, IComparer comparer);
    }
}
