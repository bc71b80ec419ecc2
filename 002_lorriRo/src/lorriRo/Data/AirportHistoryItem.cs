/*
 * Stores an airport in the history, matched to other entries by code alone. It is saved as one
 * line of the form APT|code|name and read back from that line, after which Load looks up the
 * airport record.
 */
using System.IO;

namespace lorriRo.Data
{
    public class AirportHistoryItem : IEquivalence, IHistoryItem
    {
        public string AirportCode;
        public string AirportName;
        public Airport.Header ActiveAirport;

        public AirportHistoryItem() { }

        #region IEquivalence Members

        /// <summary>
        /// The two items are equivalent only when the other item is also an AirportHistoryItem with
        /// the same code. Names are ignored.
        /// </summary>
        public bool IsEquivalentTo(IEquivalence otherItem)
        {
            var ai = otherItem as AirportHistoryItem;
            if (ai == null)
                return false;
            return ai.AirportCode == this.AirportCode;
        }

        #endregion

        #region IHistoryItem Members

        bool IHistoryItem.IgnoreAdd { get { return false; } }

        public bool IsLoaded { get { return ActiveAirport.IsValid; } }
        
        public IHistoryItem Load()
        {
            // Load looks up the airport only while ActiveAirport is null, so repeated calls reuse
            // the first lookup.
            if (!ActiveAirport.IsNull)
                return this;

            ActiveAirport = NavDB.Find.AirportByCode(AirportCode);
            return this;
        }

        public void Serialize(StreamWriter writer)
        {
            writer.WriteLine(
                "APT|" +
                AirportCode + "|" +
                AirportName);
        }

        #endregion

        public static AirportHistoryItem Deserialize(StreamReader reader, string line)
        {
            var sections = line.Split('|');
            // Returns null unless the line splits into exactly three fields. An item that is read
            // back has no ActiveAirport until Load runs.
            if (sections.Length != 3) return null;
            
            var result = new AirportHistoryItem();
            result.AirportCode = sections[1];
            result.AirportName = sections[2];

            return result;
        }
    }
}
