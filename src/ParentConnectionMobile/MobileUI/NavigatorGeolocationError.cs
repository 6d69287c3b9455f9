/*
 * Error object passed to script geolocation error callbacks; code holds one of the numbered
 * reasons that the read-only properties name.
 */
using Newtonsoft.Json;

namespace ParentConnectionMobile.MobileUI
{
    public class NavigatorGeolocationError
    {
        public int code
        {
            get;
            set;
        }
        /// <summary>
        /// The constant properties are marked JsonIgnore, so Json.NET serializes only code.
        /// </summary>
        [JsonIgnore]
        public int PERMISSION_DENIED
        {
            get
            {
                return 1;
            }
        }

        [JsonIgnore]
        public int POSITION_UNAVAILABLE
        {
            get
            {
                return 2;
            }
        }

        [JsonIgnore]
        public int TIMEOUT
        {
            get
            {
                return 3;
            }
        }

        [JsonIgnore]
        public int UNKNOWN_ERROR
        {
            get
            {
                return 4;
            }
        }

        public NavigatorGeolocationError(
            int code
        )
        {
            this.code = code;
        }
    }
}
