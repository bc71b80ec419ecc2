/*
 * Event payload reporting download progress at two levels: the length and received amount for the
 * whole download, then the same pair for one named item; the constructor copies each argument.
 */
using System;

namespace lorriRo.Updating
{
    public class DownloadComponentEventArgs : EventArgs
    {
        public long TotalLength;
        public long TotalReceived;
        public string ItemName;
        public long ItemLength;
        public long ItemReceived;

        public DownloadComponentEventArgs(long totalLength, long totalReceived, string itemName, long itemLength, long itemReceived )
        {
            TotalLength = totalLength;
            TotalReceived = totalReceived;
            ItemName = itemName;
            ItemLength = itemLength;
            ItemReceived = itemReceived;
        }
    }
}
