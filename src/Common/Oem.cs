/*
 * Loads key=value settings from Oem.cfg in the application's base folder and returns each by name.
 * It falls back to a fixed default when the file or the key is absent, and typed settings are
 * parsed again on every read.
 */
namespace BrilaLix.renviNo.Common
{
	using System;
	using System.Collections.Generic;
	using System.IO;

	/// <summary>
	/// OEM settings, read from the key=value lines of Oem.cfg beside the installer.
	/// </summary>
	public class Oem
	{
		static Oem sInstance;
		readonly Dictionary<string, string> mValues = new Dictionary<string, string>();

		public static Oem Instance
		{
			get { return sInstance ?? (sInstance = new Oem(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Oem.cfg"))); }
		}

		Oem(string cfgPath)
		{
			if (!File.Exists(cfgPath))
			{
				Logger.Info("No oem config at {0}, using defaults", cfgPath);
				return;
			}
			foreach (string line in File.ReadAllLines(cfgPath))
			{
				int separator = line.IndexOf('=');
				// Only the first '=' splits, so 'A=b=c' stores 'b=c' under 'A'. Lines with no '='
				// or with an empty key are skipped, and a repeated key keeps its last value.
				if (separator > 0)
				{
					mValues[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
				}
			}
		}

		public string OEM { get { return Get("OEM", "bgp"); } }

		public string EnginePreference { get { return Get("EnginePreference", "legacy"); } }

		/// <summary>
		/// bool.Parse accepts 'true' or 'false' in any case and throws on any other text, such as
		/// '1'.
		/// </summary>
		public bool IsRestoreUserInfoFromTemp { get { return bool.Parse(Get("IsRestoreUserInfoFromTemp", "false")); } }

		public ulong WindowsOEMFeatures { get { return ulong.Parse(Get("WindowsOEMFeatures", "0")); } }

		public uint AndroidFeatureBits { get { return uint.Parse(Get("AndroidFeatureBits", "0")); } }

		public uint AppsOEMFeaturesBits { get { return uint.Parse(Get("AppsOEMFeaturesBits", "0")); } }

		public string DNSValue { get { return Get("DNSValue", "8.8.8.8"); } }

		public string CustomDPI { get { return Get("CustomDPI", ""); } }

		string Get(string key, string defaultValue)
		{
			string value;
			return mValues.TryGetValue(key, out value) ? value : defaultValue;
		}
	}
}
