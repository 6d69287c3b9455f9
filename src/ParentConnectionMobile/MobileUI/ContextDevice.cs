/*
 * Reads device details once and keeps them. Model, manufacturer and OS version come from a
 * DeviceInfo helper created on first use, while OS and Idiom are platform enum values turned into
 * text. Each getter caches its string in a private field.
 */
using Xamarin.Forms;

namespace ParentConnectionMobile.MobileUI
{
	public class ContextDevice {
		private DeviceInfo p_deviceInfo;
		private DeviceInfo DeviceInfo {
			get {
				if (p_deviceInfo == null) {
					p_deviceInfo = new DeviceInfo ();
				}
				return p_deviceInfo;
			}
		}
		private string p_deviceModel;
		public string DeviceModel {
			get {
				// A null result is not cached, so the helper is asked again on the next read.
				if (p_deviceModel == null) {
					p_deviceModel = this.DeviceInfo.GetDeviceModel ();
				}
				return p_deviceModel;
			}
		}

		private string p_manufacturer;
		public string Manufacturer {
			get {
				if (p_manufacturer == null) {
					p_manufacturer = this.DeviceInfo.GetManufacturer ();
				}
				return p_manufacturer;
			}
		}

		private string p_osversion;
		public string OSVersion {
			get {
				if (p_osversion == null) {
					p_osversion = this.DeviceInfo.GetOSVersion();
				}
				return p_osversion;
			}
		}

		private string p_os;
		public string OS {
			get {
				if (p_os == null) {
					p_os = Device.OS.ToString ();
				}
				return p_os;
			}
		}

		private string p_idiom;
		public string Idiom {
			get {
				if (p_idiom == null) {
					p_idiom = Device.Idiom.ToString ();
				}
				return p_idiom;
			}
		}
	}
}
