/*
 * Implements the scripting-side geolocation API on top of the Geolocator plugin:
 * getCurrentPosition makes one timed request, and watchPosition streams updates until clearWatch
 * is called. Results and errors are wrapped in NavigatorGeolocationPosition or
 * NavigatorGeolocationError. SendCallback converts them with the context's scripting engine and
 * hands them to the script callbacks on the main thread. Error code 1 is sent when geolocation is
 * unavailable or disabled, and code 2 when a position cannot be obtained.
 */
using System;

using Xamarin.Forms;

using Newtonsoft.Json;

using Jint.Native;

// Geolocation API Specification
// http://www.w3.org/TR/geolocation-API/

namespace ParentConnectionMobile.MobileUI
{
    public class NavigatorGeolocation
    {
        Plugin.Geolocator.Abstractions.IGeolocator p_geolocator;

        /// <summary>
        /// Handlers of the current watch, removed when the watch is cleared or replaced
        /// </summary>
        EventHandler<Plugin.Geolocator.Abstractions.PositionEventArgs> p_positionChanged;
        EventHandler<Plugin.Geolocator.Abstractions.PositionErrorEventArgs> p_positionError;

        /// <summary>
        /// Context for this geolocation request
        /// </summary>
        Context p_context;
        Context Context
        {
            get
            {
                return p_context;
            }
        }

        /// <summary>
        /// "Contructor" used internally by MobileUI Scripting Engine classes
        /// </summary>
        public NavigatorGeolocation(Context context)
        {
            p_context = context;

            // If the plugin cannot be obtained, the exception is swallowed and p_geolocator stays
            // null, so every later request reports code 1.
            try
            {
                p_geolocator = Plugin.Geolocator.CrossGeolocator.Current;
                p_geolocator.DesiredAccuracy = 50;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Requires a geolocator that reports geolocation as both available and enabled.
        /// </summary>
        private bool geolocationAvailable()
        {
            if (p_geolocator != null &&
                p_geolocator.IsGeolocationAvailable &&
                p_geolocator.IsGeolocationEnabled)
            {
                return true;
            }
            return false;
        }

        //-----------------------------------------------
        #region watchPosition

        /// <summary>
        /// Register for many position updates
        /// </summary>
        public void watchPosition(
            Func<JsValue, JsValue[], JsValue> showPosition,
            Func<JsValue, JsValue[], JsValue> showError
        )
        {
            if (geolocationAvailable())
            {
                // A second call replaces the first call's handlers, so each update is delivered once.
                p_geolocator.PositionChanged -= p_positionChanged;
                p_geolocator.PositionError -= p_positionError;
                p_geolocator.PositionChanged += p_positionChanged = (sender, e) =>
                {
                    SendCallback(new NavigatorGeolocationPosition(e.Position), showPosition);
                };
                // On a plugin error the watch stops listening and reports code 2; the handlers
                // stay attached until clearWatch or the next watchPosition call.
                p_geolocator.PositionError += p_positionError = (sender, e) =>
                {
                    p_geolocator.StopListeningAsync();
                    SendCallback(new NavigatorGeolocationError(2), showError);
                };

                // Start listening for changes in the position of the device
                // Update Interval, ms
                TimeSpan minimumUpdateInterval = TimeSpan.FromSeconds(5);
                // Minimum Distance, m
                double minimumDistance = 10;
                // IncludeHeading
                Boolean includeHeading = false;
                // Listener settings
                Plugin.Geolocator.Abstractions.ListenerSettings listenerSettings = null;

                p_geolocator.StartListeningAsync(
                    minimumUpdateInterval,
                    minimumDistance,
                    includeHeading,
                    listenerSettings
                );
            }
            else
            {
                SendCallback(new NavigatorGeolocationError(1), showError);
            }
        }

        /// <summary>
        /// Clear watch subscription of position changes
        /// </summary>
        public void clearWatch()
        {
            // Removing handlers that were never set has no effect, so clearWatch can be called
            // before any watch; errors while stopping are ignored.
            if (p_geolocator != null)
            {
                try
                {
                    p_geolocator.PositionChanged -= p_positionChanged;
                    p_geolocator.PositionError -= p_positionError;
                    p_geolocator.StopListeningAsync();
                }
                catch
                {
                }
            }
        }

        #endregion
        //-----------------------------------------------
        #region getCurrentPosition

        /// <summary>
        /// Determines the device's current position
        /// </summary>
        public async void getCurrentPosition(
            Func<JsValue, JsValue[], JsValue> showPosition,
            Func<JsValue, JsValue[], JsValue> showError
        )
        {
            if (geolocationAvailable())
            {
                try
                {
                    // Waits at most ten seconds; a null result, a timeout or any other exception
                    // is reported as code 2.
                    var position = await p_geolocator.GetPositionAsync(TimeSpan.FromSeconds(10));

                    if (position != null)
                    {
                        SendCallback(new NavigatorGeolocationPosition(position), showPosition);
                    }
                    else
                    {
                        SendCallback(new NavigatorGeolocationError(2), showError);
                    }
                }
                catch
                {
                    SendCallback(new NavigatorGeolocationError(2), showError);
                }
            }
            else
            {
                SendCallback(new NavigatorGeolocationError(1), showError);
            }
        }

        #endregion
        //-----------------------------------------------

        private void SendCallback(
            object value,
            Func<JsValue, JsValue[], JsValue> callback
        )
        {
            // A null callback is skipped. Otherwise the value is converted and the callback
            // invoked on the main thread, with the converted value passed both as the this value
            // and as the only argument.
            if (callback != null)
            {
                Device.BeginInvokeOnMainThread(
                    () =>
                    {
                        JsValue scriptingValue = Context.Scripting.GetJsValue(value);
                        callback(scriptingValue, new JsValue[] { scriptingValue });
                    }
                );
            }
        }
    }
}
