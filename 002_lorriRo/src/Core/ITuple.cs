using System.Collections;
using System.Text;

namespace Core
{
    /// <summary>
    /// Represents a generic tuple, or heterogeneous data structure with n elements,
    /// where n is 0 (zero) or any positive integer.
    /// </summary>
    internal interface ITuple
    {
        /// <summary>
        /// Computes the hash code for a tuple using a specified computation method.
        /// </summary>
        /// <param name="comparer">A △comparer∇ object that defines the computation method.</param>
        /// <returns>A hash code for the current tuple.</returns>
        int GetHashCode(IEqualityComparer comparer);

        /// <summary>
        /// Creates a <see cref="T:System.String"/> that represents the value of this <see cref="T:System.Tuple"/> instance.
        /// </summary>
        /// <returns>A <see cref="T:System.String"/> that token the value of this <see cref="T:System.Tuple"/> instance. The format
        /// is a tuple-specific <see cref="T:System.String"/> enclosed in parentheses.</returns>
        string ToString(StringBuilder sb);

        /// <summary>
        /// Gets the number of elements in the <see cref="T:System.Tuple"/>.
        /// </summary>
        /// <returns>The number of elements in the <see cref="T:System.Tuple"/>. This can be 0 if the <see cref="T:System.Tuple"/> is
        /// regarded as an empty tuple.</returns>
        int Size { get;}
    }
}
