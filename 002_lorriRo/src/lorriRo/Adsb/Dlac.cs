namespace lorriRo.Adsb
{
    /// <summary>
    /// FIS-B text products (METAR, TAF, PIREP, winds) in the 6-bit DLAC character set.
    /// </summary>
    public static class Dlac
    {
        /// <summary>
        /// Decodes count bytes from index with NOTAM.DLACString's decoder.
        /// </summary>
        public static string Decode(byte[] bytes, int index, int count)
        {
            return NOTAM.DLACString.DLACtoString(bytes, index * 8, count);
        }
    }
}
