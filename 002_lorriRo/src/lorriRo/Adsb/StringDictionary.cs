/*
 * Adds updates run through Lock.Execute on this instance and a binary format to a string
 * dictionary. The format is a count followed by length-prefixed key and value strings.
 */
using System.Collections.Generic;
using System.IO;
using lorriRo.Data;
using static lorriRo.Utilities;
namespace lorriRo.Adsb
{
	public class StringDictionary : Dictionary<string, string>, IBinSerializable
	{
		public bool AddOrUpdateIfChanged(string key, string value)
		{
			bool changed = false;
			// The delegate sets the captured flag, which is returned after Lock.Execute completes.
			Lock.Execute(this, nameof(AddOrUpdateIfChanged), delegate
			{
				string curValue;
				if (!TryGetValue(key, out curValue) ||
				    curValue != value)
				{
					this[key] = value;
					changed = true;
				}
			});
			return changed;
		}

		public void AddOrUpdate(string key, string value)
		{
			Lock.Execute(this, nameof(AddOrUpdate), delegate
			{
				this[key] = value;
			});
		}

		public void BinSerialize(BinaryWriter writer)
		{
			writer.Write(Count);
			foreach (var pair in this)
			{
				writer.Write(pair.Key);
				writer.Write(pair.Value);
			}
		}

		public void BinDeserialize(BinaryReader reader)
		{
			int count = reader.ReadInt32();
			for (int i = 0; i < count; i++)
			{
				string key = reader.ReadString();
				string value = reader.ReadString();
				// Add throws on a duplicate key, including keys already present, because existing
				// entries are not cleared first.
				Add(key, value);
			}
		}
    }
}
