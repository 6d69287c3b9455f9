// Stand-in for the Plugin.Geolocator package (not served): the phone's location comes from the
// setting DEVICE_LOCATION="latitude,longitude" (invariant numbers); with none set, location is not
// available, as on a phone with location turned off.
using System;
using System.Globalization;
using System.Threading.Tasks;
using Plugin.Geolocator.Abstractions;

namespace Plugin.Geolocator.Abstractions
{
    public class Position
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Accuracy { get; set; }
        public double AltitudeAccuracy { get; set; }
        public double Heading { get; set; }
        public double Speed { get; set; }
    }

    public class PositionEventArgs : EventArgs
    {
        public Position Position { get; private set; }

        public PositionEventArgs(Position position)
        {
            Position = position;
        }
    }

    public class PositionErrorEventArgs : EventArgs
    {
    }

    public class ListenerSettings
    {
    }

    public interface IGeolocator
    {
        double DesiredAccuracy { get; set; }
        bool IsGeolocationAvailable { get; }
        bool IsGeolocationEnabled { get; }
        event EventHandler<PositionEventArgs> PositionChanged;
        event EventHandler<PositionErrorEventArgs> PositionError;
        Task<Position> GetPositionAsync(TimeSpan timeout);
        Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, bool includeHeading, ListenerSettings listenerSettings);
        Task<bool> StopListeningAsync();
    }
}

namespace Plugin.Geolocator
{
    public static class CrossGeolocator
    {
        public static IGeolocator Current { get; } = new SettingGeolocator();
    }

    class SettingGeolocator : IGeolocator
    {
        /// <summary>
        /// This is stored but never used. The plugin on a phone passes it to the location request.
        /// </summary>
        public double DesiredAccuracy { get; set; }
        /// <summary>
        /// Both flags follow the setting here. The plugin on a phone reports whether the device has
        /// a location provider (available) and whether one is switched on (enabled).
        /// </summary>
        public bool IsGeolocationAvailable { get { return Read() != null; } }
        public bool IsGeolocationEnabled { get { return Read() != null; } }
        public event EventHandler<PositionEventArgs> PositionChanged;
        public event EventHandler<PositionErrorEventArgs> PositionError;

        static Position Read()
        {
            string[] parts = (Environment.GetEnvironmentVariable("DEVICE_LOCATION") ?? "").Split(',');
            double latitude, longitude;
            if (parts.Length == 2 && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out latitude) && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out longitude))
            {
                return new Position { Latitude = latitude, Longitude = longitude };
            }
            return null;
        }

        public Task<Position> GetPositionAsync(TimeSpan timeout)
        {
            Position position = Read();
            if (position == null)
            {
                throw new InvalidOperationException("Location is not available.");
            }
            return Task.FromResult(position);
        }

        /// <summary>
        /// The place never moves, so listening reports it once, from another thread as a phone's
        /// location service does.
        /// </summary>
        public Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, bool includeHeading, ListenerSettings listenerSettings)
        {
            Task.Run(() =>
            {
                Position position = Read();
                if (position != null)
                {
                    PositionChanged?.Invoke(this, new PositionEventArgs(position));
                }
                else
                {
                    PositionError?.Invoke(this, new PositionErrorEventArgs());
                }
            });
            return Task.FromResult(true);
        }

        public Task<bool> StopListeningAsync()
        {
            return Task.FromResult(true);
        }
    }
}
