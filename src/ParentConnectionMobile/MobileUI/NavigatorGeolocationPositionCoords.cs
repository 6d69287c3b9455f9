/*
 * Holds one geolocation reading built from a Geolocator plugin Position, using lowercase property
 * names that match the coordinate fields of the web Geolocation API.
 */
namespace ParentConnectionMobile.MobileUI
{
    public class NavigatorGeolocationPositionCoords
    {
        public double latitude { get; set; }
        public double longitude { get; set; }
        public double? accuracy { get; set; }
        public double? altitudeAccuracy { get; set; }
        public double? heading { get; set; }
        public double? speed { get; set; }

        /// <summary>
        /// Copies each field of the plugin Position one to one, with no unit conversion.
        /// </summary>
        public NavigatorGeolocationPositionCoords(Plugin.Geolocator.Abstractions.Position position)
        {
            latitude = position.Latitude;
            longitude = position.Longitude;
            accuracy = position.Accuracy;
            altitudeAccuracy = position.AltitudeAccuracy;
            heading = position.Heading;
            speed = position.Speed;
        }
    }
}
