/*
 * Stores a named map marker's caption, position, optional waypoint and expiry, along with a cached
 * distance and bearing from the airplane. Configure updates the display data and flags any
 * attached image layer as dirty; RecalcDDToMarker refreshes the cache at most once a second unless
 * forced.
 */
using System;
using System.Linq;
using System.Drawing;
using Color= System.Drawing.Color;

namespace lorriRo.MapLayers
{
    public class Marker
    {
        public string UniqueName;
        public string Caption;
        public Coordinate Location;
        public Waypoint Waypoint;
        public bool IsOnRouteLine;
        public DateTime ExpireTime;
        public ImageLayerManager.ImageLayer ImageLayer;
        public AlphaBitmap Image;

        public DistanceBearing DDToMarker;
        public bool HasBeenForceRendered;

        public Marker(string uniqueName)
        {
            UniqueName = uniqueName;
        }

        /// <summary>
        /// Earliest time an unforced recalculation may run again; MinValue lets the first call
        /// through.
        /// </summary>
        private DateTime throttle = DateTime.MinValue;

        public void Configure(string caption, Coordinate location, Waypoint waypoint, bool isOnRouteLine, DateTime expireTime)
        {
            Caption = caption;
            Location = location;
            Waypoint = waypoint;
            IsOnRouteLine = isOnRouteLine;
            ExpireTime = expireTime;

            // A waypoint's location overrides the location argument.
            if (waypoint != null)
                Location = waypoint.Location;

            if (ImageLayer != null)
                ImageLayer.IsDirty = true;
        }

        public bool RecalcDDToMarker(Coordinate airplaneLocation, bool forced)
        {
            // Skips the recalculation only when it is unforced, still inside the one-second window
            // and a prior result exists; returning false tells callers DDToMarker is unchanged.
            if (forced == false && Time.Now <= throttle && DDToMarker.IsNull == false)
                return false;

            DDToMarker = new DistanceBearing(airplaneLocation, Location);

            throttle = Time.Now.AddSeconds(1);
            return true;
        }

        public override string ToString()
        {
            return StringLookup.Lookup(252941) + UniqueName + " at " + Location + (Waypoint != null ? " and Waypoint: " + Waypoint : "");
        }

        ~Marker()
        {
            Image = null;
        }
    }
}
