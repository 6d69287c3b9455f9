using System;

namespace ParentConnectionMobile
{
    /// <summary>
    /// The device the app runs on, as .NET reports it. No simulator is told apart, so log() from
    /// scripts always goes to the server.
    /// </summary>
    public class DeviceInfo
    {
        public string GetDeviceModel()
        {
            return Environment.MachineName;
        }

        public string GetManufacturer()
        {
            return "";
        }

        public string GetOSVersion()
        {
            return Environment.OSVersion.Version.ToString();
        }

        public bool IsSimulator()
        {
            return false;
        }
    }

    /// <summary>
    /// The app's own details; scripts read them through navigator's fixed values.
    /// </summary>
    public class AppInfo
    {
    }
}
