/*
 * Position result for script callbacks: timestamp is the local time when this object is built, not
 * a time taken from the reading, and coords wraps the plugin position.
 */
using System;

namespace ParentConnectionMobile.MobileUI
{
    public class NavigatorGeolocationPosition
    {
        public DateTime timestamp
        {
            get;
            set;
        }

        public NavigatorGeolocationPositionCoords coords
        {
            get;
            set;
        }

        public NavigatorGeolocationPosition(
            Plugin.Geolocator.Abstractions.Position position
        )
        {
            timestamp = DateTime.Now;
            coords = new NavigatorGeolocationPositionCoords(position);
        }
    }
}
