/*
 * Holds a fixed, public array of string pairs built from StringTable lookups and resolves a key to
 * its pair by a linear scan. FindEntry compares the requested key with each entry's Key using
 * ordinal, case-sensitive string equality and returns the first match in array order, so a
 * duplicate key later in the array is never reached. When nothing matches, it logs a warning and
 * returns an entry whose Key and Value are both the requested key, so callers still get an entry.
 * KeyValueEntry is a struct, so FindEntry returns a copy, and changing its fields leaves the table
 * unchanged. Because the array field is public and not readonly, replacing it or its elements
 * changes what later lookups find.
 */
using lorriRo;

internal class PairTable
{
    /// <summary>
    /// In each initialiser the first argument becomes Value and the second becomes Key, since the
    /// constructor swaps them by position. So the second lookup on each line is the string
    /// FindEntry searches for.
    /// </summary>
    public static PairTable.KeyValueEntry[] Entries =
    {
        new KeyValueEntry(StringTable.Lookup(88841), StringTable.Lookup(52255)),
        new KeyValueEntry(StringTable.Lookup(88849), StringTable.Lookup(88856)),
        new KeyValueEntry(StringTable.Lookup(88859), StringTable.Lookup(88931)),
        new KeyValueEntry(StringTable.Lookup(88934), StringTable.Lookup(88943)),
        new KeyValueEntry(StringTable.Lookup(88946), StringTable.Lookup(52349)),
        new KeyValueEntry(StringTable.Lookup(88957), StringTable.Lookup(88902)),
        new KeyValueEntry(StringTable.Lookup(88905), StringTable.Lookup(88917)),
        new KeyValueEntry(StringTable.Lookup(88920), StringTable.Lookup(88993)),
        new KeyValueEntry(StringTable.Lookup(88996), StringTable.Lookup(89017)),
        new KeyValueEntry(StringTable.Lookup(89020), StringTable.Lookup(88964)),
        new KeyValueEntry(StringTable.Lookup(88967), StringTable.Lookup(88975)),
        new KeyValueEntry(StringTable.Lookup(88978), StringTable.Lookup(88985)),
        new KeyValueEntry(StringTable.Lookup(88988), StringTable.Lookup(35568)),
        new KeyValueEntry(StringTable.Lookup(89058), StringTable.Lookup(89067)),
        new KeyValueEntry(StringTable.Lookup(89070), StringTable.Lookup(52337)),
        new KeyValueEntry(StringTable.Lookup(89078), StringTable.Lookup(89083)),
        new KeyValueEntry(StringTable.Lookup(89086), StringTable.Lookup(89029)),
        new KeyValueEntry(StringTable.Lookup(89032), StringTable.Lookup(89041)),
        new KeyValueEntry(StringTable.Lookup(89044), StringTable.Lookup(89054)),
        new KeyValueEntry(StringTable.Lookup(88609), StringTable.Lookup(88615)),
        new KeyValueEntry(StringTable.Lookup(88618), StringTable.Lookup(88627)),
        new KeyValueEntry(StringTable.Lookup(88630), StringTable.Lookup(88580)),
        new KeyValueEntry(StringTable.Lookup(88583), StringTable.Lookup(14411)),
        new KeyValueEntry(StringTable.Lookup(88592), StringTable.Lookup(88602)),
        new KeyValueEntry(StringTable.Lookup(88605), StringTable.Lookup(88681)),
        new KeyValueEntry(StringTable.Lookup(88684), StringTable.Lookup(88693)),
        new KeyValueEntry(StringTable.Lookup(88696), StringTable.Lookup(88640)),
        new KeyValueEntry(StringTable.Lookup(88643), StringTable.Lookup(13971)),
        new KeyValueEntry(StringTable.Lookup(88652), StringTable.Lookup(88659)),
        new KeyValueEntry(StringTable.Lookup(88662), StringTable.Lookup(88740)),
        new KeyValueEntry(StringTable.Lookup(88743), StringTable.Lookup(88754)),
        new KeyValueEntry(StringTable.Lookup(88757), StringTable.Lookup(88704)),
        new KeyValueEntry(StringTable.Lookup(88707), StringTable.Lookup(88716)),
        new KeyValueEntry(StringTable.Lookup(88719), StringTable.Lookup(88734)),
        new KeyValueEntry(StringTable.Lookup(88801), StringTable.Lookup(88814)),
        new KeyValueEntry(StringTable.Lookup(88817), StringTable.Lookup(88822)),
        new KeyValueEntry(StringTable.Lookup(88825), StringTable.Lookup(88770)),
        new KeyValueEntry(StringTable.Lookup(88773), StringTable.Lookup(88780)),
        new KeyValueEntry(StringTable.Lookup(88783), StringTable.Lookup(56330)),
        new KeyValueEntry(StringTable.Lookup(83235), StringTable.Lookup(83248)),
        new KeyValueEntry(StringTable.Lookup(83251), StringTable.Lookup(14420)),
        new KeyValueEntry(StringTable.Lookup(83263), StringTable.Lookup(83212)),
        new KeyValueEntry(StringTable.Lookup(83215), StringTable.Lookup(83230)),
        new KeyValueEntry(StringTable.Lookup(83297), StringTable.Lookup(83310)),
        new KeyValueEntry(StringTable.Lookup(83313), StringTable.Lookup(14486)),
        new KeyValueEntry(StringTable.Lookup(83323), StringTable.Lookup(14483)),
        new KeyValueEntry(StringTable.Lookup(83265), StringTable.Lookup(83270)),
        new KeyValueEntry(StringTable.Lookup(83273), StringTable.Lookup(83281)),
        new KeyValueEntry(StringTable.Lookup(83284), StringTable.Lookup(83363)),
        new KeyValueEntry(StringTable.Lookup(83366), StringTable.Lookup(14514)),
        new KeyValueEntry(StringTable.Lookup(83375), StringTable.Lookup(83386)),
        new KeyValueEntry(StringTable.Lookup(83389), StringTable.Lookup(83339)),
        new KeyValueEntry(StringTable.Lookup(83342), StringTable.Lookup(83352)),
        new KeyValueEntry(StringTable.Lookup(83355), StringTable.Lookup(83427))
    };

    /// <summary>
    /// The cost is one comparison per entry until a match, or a full pass when the key is absent. A
    /// null key matches only an entry whose Key is null. Otherwise it falls through and returns an
    /// entry with null Key and Value.
    /// </summary>
    public static PairTable.KeyValueEntry FindEntry(string key)
    {
        var entries = Entries;
        for (var i = 0; i < entries.Length; i++)
        {
            var entry = entries[i];
            if (key == entry.Key)
            {
                return entry;
            }
        }

        // Reached only after every entry has been checked without a match. The warning is logged
        // on each failed lookup, with no caching.
        Log.Warn(StringTable.Lookup(88869), key);
        // The key is passed for both arguments, so Key and Value both equal the requested key, and
        // Display shows it twice around the separator.
        return new KeyValueEntry(key, key);
    }

    /// <summary>
    /// A value type, so each copy made by assignment or return has its own Key and Value fields.
    /// </summary>
    internal struct KeyValueEntry
    {
        public string Key;
        public string Value;

        /// <summary>
        /// Parameter order is (value, key). For example, new KeyValueEntry("a", "b") gives Key "b"
        /// and Value "a".
        /// </summary>
        public KeyValueEntry(string value, string key)
        {
            Key = key;
            Value = value;
        }

        public string Display
        {
            // Returns Key, then a looked-up separator, then Value. For Key "b" and Value "a", that
            // is "b" + separator + "a". A null Key or Value adds nothing, because C# string
            // concatenation treats null as empty.
            get { return Key + StringTable.Lookup(44962) + Value; }
        }

        /// <summary>
        /// Returns Display, so logging or formatting an entry shows the same Key-separator-Value
        /// text.
        /// </summary>
        public override string ToString()
        {
            return Display;
        }
    }
}
