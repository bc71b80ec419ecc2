/*
 * Holds a named list of instrument settings, with lookup by instrument type, a deep copy, and a
 * comparison of size, color and position.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace lorriRo.MapControls
{
    public class InstrumentGroup
    {
        string m_Name;
        List<InstrumentInfo> m_Instruments;

        public string Name { get { return m_Name; } set { m_Name = value; } }
        public List<InstrumentInfo> InstrumentInfos { get { return m_Instruments; } set { m_Instruments = value; } }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Linear search that returns the first instrument of the given type, or null when none
        /// matches; InstrumentInfos must not be null.
        /// </summary>
        public InstrumentInfo GetInstrument(InstrumentType type)
        {
            foreach( InstrumentInfo instrument in InstrumentInfos )
            {
                if (instrument.Type == type)
                    return instrument;
            }
            return null;
        }

        /// <summary>
        /// Deep copy: each InstrumentInfo is cloned, so editing the copy leaves this group
        /// unchanged; a null list stays null in the copy.
        /// </summary>
        public InstrumentGroup Clone()
        {
            InstrumentGroup group = new InstrumentGroup();
            group.Name = Name;

            if (InstrumentInfos!=null)
            {
                group.InstrumentInfos = new List<InstrumentInfo>( InstrumentInfos.Count);
                foreach (InstrumentInfo info in InstrumentInfos)
                    group.InstrumentInfos.Add(info.Clone());
            }

            return group;
        }

        //Returns true if the size, color, and position are all the same.
        public bool IsEquivalentTo(InstrumentGroup group)
        {
            // Both groups need non-null lists. Matching is by type, not position, so the same
            // instruments in another order still count as equivalent; with duplicate types, each
            // one is compared with the first of that type in the other group.
            if (group.InstrumentInfos.Count != InstrumentInfos.Count)
                return false;

            foreach( InstrumentInfo instrument in InstrumentInfos )
            {
                InstrumentInfo comparisonInstrument = group.GetInstrument(instrument.Type);

                if (comparisonInstrument==null)
                    return false;

                if (instrument.Size != comparisonInstrument.Size ||
                    instrument.Color != comparisonInstrument.Color ||
                    instrument.X != comparisonInstrument.X ||
                    instrument.Y != comparisonInstrument.Y)
                    return false;
            }

            return true;
        }
    }
}
