using System.Collections;

namespace lorriRo
{
	/// <summary>
	/// Memory-size estimates for IHasByteSize.GetByteSize (object header, strings, owned lists).
	/// </summary>
	public static class ByteSize
	{
		/// <summary>Header and method-table pointer of a reference-type object.</summary>
		public const long ObjectOverhead = 8;

		/// <summary>
		/// Size of an object with the given bytes of fields: a class adds its object overhead, a struct
		/// is its fields only.
		/// </summary>
		public static long CalculateSize(object obj, long fieldBytes)
		{
			return obj != null && !obj.GetType().IsValueType ? ObjectOverhead + fieldBytes : fieldBytes;
		}

		/// <summary>Size of a string: object overhead, length and 2 bytes a character; 0 for null.</summary>
		public static long OfString(string text)
		{
			return text == null ? 0 : ObjectOverhead + 4 + 2L * text.Length;
		}

		/// <summary>Size of a list whose items it owns, each of the given size.</summary>
		public static long OfListOwned(ICollection list, long itemSize)
		{
			if (list == null)
				return 0;
			return ObjectOverhead + 16 + list.Count * (4 + itemSize);
		}

		/// <summary>
		/// Size of a list whose items it owns; with itemsHaveByteSize each item is measured by its own
		/// GetByteSize, otherwise only the references count.
		/// </summary>
		public static long OfListOwned(IEnumerable list, bool itemsHaveByteSize)
		{
			if (list == null)
				return 0;
			long size = ObjectOverhead + 16;
			foreach (object item in list)
			{
				size += 4;
				if (itemsHaveByteSize)
				{
					var sized = item as IHasByteSize;
					if (sized != null)
						size += sized.GetByteSize();
				}
			}
			return size;
		}
	}
}
