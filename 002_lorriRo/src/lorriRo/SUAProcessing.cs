namespace lorriRo
{
    /// <summary>
    /// Name rules of the special-use airspace data, shared by the airspace shapes.
    /// </summary>
    public static class SUAProcessing
    {
        /// <summary>
        /// The prefix special-use airspace names carry (the table string SUA tests its names
        /// against). It is dropped before names are compared.
        /// </summary>
        public static string PrefixTextToEliminate
        {
            get { return StringTable.Lookup(34969); }
        }
    }
}
