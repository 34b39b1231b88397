/*
 * Maps typed C# properties onto registry values under HKEY_LOCAL_MACHINE. Each getter and setter
 * passes only its key path, and CallerMemberName supplies the property's own name as the value
 * name, so renaming a property renames the registry value it reads and writes. RegistryManager
 * holds the product-wide values and, through mVmKeys, one InstanceRegistry per VM name in VmList.
 * Both classes share the static Get and Set helpers, which open the key afresh on every call and
 * cache nothing. Get turns a missing key or value into default(T), and Set creates the key when it
 * is absent.
 */
namespace BrilaLix.renviNo.Common
{
	using System;
	using System.Collections.Generic;
	using System.Runtime.CompilerServices;
	using System.Security.AccessControl;
	using System.Security.Principal;
	using Microsoft.Win32;

	/// <summary>
	/// The product's settings: each property is a value of the same name under
	/// HKEY_LOCAL_MACHINE\&lt;BaseKeyPath&gt;, and each VM's under its Guests subkey.
	/// </summary>
	public class RegistryManager
	{
		/// <summary>
		/// Created on the first access of Instance, and the constructor reads VmList from the
		/// registry at that moment.
		/// </summary>
		static RegistryManager sInstance;

		/// <summary>
		/// The settings of each VM in VmList, by VM name.
		/// </summary>
		public Dictionary<string, InstanceRegistry> mVmKeys = new Dictionary<string, InstanceRegistry>();

		public static RegistryManager Instance
		{
			get { return sInstance ?? (sInstance = new RegistryManager()); }
		}

		RegistryManager()
		{
			// Builds mVmKeys from whatever VmList holds when the singleton is first created. With
			// no product key or no VmList value, Get returns null and AddVmKeys adds nothing.
			AddVmKeys(VmList);
		}

		public string BaseKeyPath
		{
			// Relative to HKEY_LOCAL_MACHINE; every product value and the Guests subkey live under
			// this path.
			get { return @"Software\BrilaLix"; }
		}

		public string[] VmList
		{
			// Stored as a MultiString, and null when the value is absent.
			get { return Get<string[]>(BaseKeyPath); }
			set
			{
				// The list is written before mVmKeys is updated, so each name gets an
				// InstanceRegistry at once. Its Guests subkey is only created by the first Set on
				// it.
				Set(BaseKeyPath, value);
				// AddVmKeys adds or replaces entries and removes none, so a name dropped from the
				// list keeps its entry in mVmKeys.
				AddVmKeys(value);
			}
		}

		/// <summary>
		/// Every property below follows one pattern: the getter and setter pass BaseKeyPath, and
		/// the compiler fills in the property name. So InstallDir reads and writes the value named
		/// 'InstallDir', and a string property reads back null when its value is absent.
		/// </summary>
		public string InstallDir { get { return Get<string>(BaseKeyPath); } set { Set(BaseKeyPath, value); } }
		public string DataDir { get { return Get<string>(BaseKeyPath); } set { Set(BaseKeyPath, value); } }
		public string UserDefinedDir { get { return Get<string>(BaseKeyPath); } set { Set(BaseKeyPath, value); } }
		public string LogDir { get { return Get<string>(BaseKeyPath); } set { Set(BaseKeyPath, value); } }
		public string InstallPlatform { get { return Get<string>(BaseKeyPath); } set { Set(BaseKeyPath, value); } }
		public string Version { get { return Get<string>(BaseKeyPath); } set { Set(BaseKeyPath, value); } }
		public string UserGuid { get { return Get<string>(BaseKeyPath); } set { Set(BaseKeyPath, value); } }
		public string Host { get { return Get<string>(BaseKeyPath); } set { Set(BaseKeyPath, value); } }
		public string Host2 { get { return Get<string>(BaseKeyPath); } set { Set(BaseKeyPath, value); } }
		/// <summary>
		/// Reads the registry value named 'Oem', not the Oem.cfg settings served by the Oem class.
		/// </summary>
		public string Oem { get { return Get<string>(BaseKeyPath); } set { Set(BaseKeyPath, value); } }
		public string CurrentEngine { get { return Get<string>(BaseKeyPath); } set { Set(BaseKeyPath, value); } }
		public string EnginePreference { get { return Get<string>(BaseKeyPath); } set { Set(BaseKeyPath, value); } }
		public string DeviceCaps { get { return Get<string>(BaseKeyPath); } set { Set(BaseKeyPath, value); } }
		public string CampaignName { get { return Get<string>(BaseKeyPath); } set { Set(BaseKeyPath, value); } }
		public string RegisteredEmail { get { return Get<string>(BaseKeyPath); } set { Set(BaseKeyPath, value); } }
		public string Token { get { return Get<string>(BaseKeyPath); } set { Set(BaseKeyPath, value); } }
		public string UpdaterManifestUrl { get { return Get<string>(BaseKeyPath); } set { Set(BaseKeyPath, value); } }
		/// <summary>
		/// Int properties are stored as DWORD and read back as 0 when the value is absent, so 0 and
		/// 'not set' cannot be told apart.
		/// </summary>
		public int VersionMajor { get { return Get<int>(BaseKeyPath); } set { Set(BaseKeyPath, value); } }
		public int VersionMinor { get { return Get<int>(BaseKeyPath); } set { Set(BaseKeyPath, value); } }
		public int VersionPatch { get { return Get<int>(BaseKeyPath); } set { Set(BaseKeyPath, value); } }
		public int VersionBuild { get { return Get<int>(BaseKeyPath); } set { Set(BaseKeyPath, value); } }
		public int TroubleshooterDuration { get { return Get<int>(BaseKeyPath); } set { Set(BaseKeyPath, value); } }
		public int TroubleshooterFrequency { get { return Get<int>(BaseKeyPath); } set { Set(BaseKeyPath, value); } }
		public int AgentServerPort { get { return Get<int>(BaseKeyPath); } set { Set(BaseKeyPath, value); } }
		public int SystemInfoStats2 { get { return Get<int>(BaseKeyPath); } set { Set(BaseKeyPath, value); } }
		public int SystemStats { get { return Get<int>(BaseKeyPath); } set { Set(BaseKeyPath, value); } }
		public int GlLegacyTransportConfig { get { return Get<int>(BaseKeyPath); } set { Set(BaseKeyPath, value); } }
		public int GlPlusTransportConfig { get { return Get<int>(BaseKeyPath); } set { Set(BaseKeyPath, value); } }
		public int SendBotsCheckStats { get { return Get<int>(BaseKeyPath); } set { Set(BaseKeyPath, value); } }
		public int IsTimelineStatsEnabled { get { return Get<int>(BaseKeyPath); } set { Set(BaseKeyPath, value); } }
		public int Features { get { return Get<int>(BaseKeyPath); } set { Set(BaseKeyPath, value); } }
		public int FeaturesHigh { get { return Get<int>(BaseKeyPath); } set { Set(BaseKeyPath, value); } }
		public int LogRotatorBacklogCount { get { return Get<int>(BaseKeyPath); } set { Set(BaseKeyPath, value); } }
		public int LogRotatorMaxSize { get { return Get<int>(BaseKeyPath); } set { Set(BaseKeyPath, value); } }
		public int LogRotatorInterval { get { return Get<int>(BaseKeyPath); } set { Set(BaseKeyPath, value); } }
		/// <summary>
		/// Bool properties are stored as DWORD 1 or 0. Any nonzero DWORD reads as true, and an
		/// absent value reads as false.
		/// </summary>
		public bool IsUpgrade { get { return Get<bool>(BaseKeyPath); } set { Set(BaseKeyPath, value); } }
		public bool GLES3 { get { return Get<bool>(BaseKeyPath); } set { Set(BaseKeyPath, value); } }
		public bool IsPremium { get { return Get<bool>(BaseKeyPath); } set { Set(BaseKeyPath, value); } }
		/// <summary>
		/// Stored as a MultiString, like VmList.
		/// </summary>
		public string[] LogRotatorRules { get { return Get<string[]>(BaseKeyPath); } set { Set(BaseKeyPath, value); } }

		/// <summary>
		/// Gives the users group full control of the product key, or read access only.
		/// </summary>
		public void SetAccessPermissions(bool fullAccess)
		{
			try
			{
				// OpenSubKey returns null when the product key does not exist, and the next call
				// then throws. The catch below logs that like any other failure.
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(BaseKeyPath, true))
				{
					RegistrySecurity security = key.GetAccessControl();
					// The builtin Users group by its well-known SID, so the rule does not depend
					// on the localized group name.
					SecurityIdentifier users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
					RegistryRights rights = fullAccess ? RegistryRights.FullControl : RegistryRights.ReadKey;
					// SetAccessRule replaces any Allow rule the key already has for Users, so a
					// call with false after one with true narrows access to ReadKey instead of
					// adding to it. ContainerInherit carries the rule down to subkeys such as
					// Guests.
					security.SetAccessRule(new RegistryAccessRule(users, rights, InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
					key.SetAccessControl(security);
				}
			}
			catch (Exception e)
			{
				// Failure is only logged, and the caller gets no signal that the permissions are
				// unchanged.
				Logger.Error("Could not set access permissions on {0}: {1}", BaseKeyPath, e.Message);
			}
		}

		void AddVmKeys(string[] vmList)
		{
			// A null list, such as an absent VmList value, is treated as empty.
			foreach (string vm in vmList ?? new string[0])
			{
				// The indexer overwrites an existing entry, so a repeated name yields a single
				// InstanceRegistry; for example, 'Android_1' maps to
				// Software\BrilaLix\Guests\Android_1.
				mVmKeys[vm] = new InstanceRegistry(BaseKeyPath + @"\Guests\" + vm);
			}
		}

		/// <summary>
		/// name defaults to the calling member's name, so each property reads the value named after
		/// itself and callers pass only the key path.
		/// </summary>
		internal static T Get<T>(string keyPath, [CallerMemberName] string name = null)
		{
			// Opened read-only and closed before returning, so each call reads the registry
			// afresh.
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath))
			{
				// A missing key and a missing value both give null here.
				object value = key == null ? null : key.GetValue(name);
				if (value == null)
				{
					// This is null for string and string[], 0 for int and uint, and false for
					// bool.
					return default(T);
				}
				if (typeof(T) == typeof(bool))
				{
					// Bools are stored as DWORD, which the registry returns as a boxed int, so any
					// nonzero value reads as true.
					value = (int)value != 0;
				}
				else if (typeof(T) == typeof(uint))
				{
					// A DWORD comes back as a signed int, so a uint is reinterpreted bit for bit:
					// a stored -1 becomes 4294967295 instead of failing the cast.
					value = unchecked((uint)(int)value);
				}
				// Unboxing needs the stored kind to match T exactly; for example, a String value
				// read as int throws InvalidCastException.
				return (T)value;
			}
		}

		/// <summary>
		/// Writes int, uint and bool (0/1) as DWORD, string as String and string[] as MultiString;
		/// null removes the value.
		/// </summary>
		internal static void Set(string keyPath, object value, [CallerMemberName] string name = null)
		{
			// CreateSubKey opens the key for writing and creates it and any missing parents, so
			// the first write to a VM's settings also creates its Guests subkey.
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyPath))
			{
				if (value == null)
				{
					// The false argument makes deleting an absent value a no-op instead of an
					// error.
					key.DeleteValue(name, false);
				}
				else if (value is string[])
				{
					key.SetValue(name, value, RegistryValueKind.MultiString);
				}
				else if (value is string)
				{
					key.SetValue(name, value, RegistryValueKind.String);
				}
				else
				{
					// A bool becomes 1 or 0, and a uint is reinterpreted bit for bit, so
					// 4294967295 is stored as -1, which is DWORD 0xFFFFFFFF. Any other type must
					// be a boxed int, or the cast throws InvalidCastException.
					int dword = value is bool ? ((bool)value ? 1 : 0) : value is uint ? unchecked((int)(uint)value) : (int)value;
					key.SetValue(name, dword, RegistryValueKind.DWord);
				}
			}
		}
	}

	/// <summary>
	/// One VM's settings, as values under HKEY_LOCAL_MACHINE\&lt;BaseKeyPath&gt;\Guests\&lt;vm&gt;.
	/// </summary>
	public class InstanceRegistry
	{
		/// <summary>
		/// Full path relative to HKEY_LOCAL_MACHINE, set once; the key itself is opened on each
		/// property access.
		/// </summary>
		readonly string mKeyPath;

		/// <summary>
		/// Touches no registry, so the key need not exist until a setter writes to it.
		/// </summary>
		public InstanceRegistry(string keyPath)
		{
			mKeyPath = keyPath;
		}

		/// <summary>
		/// Each property reads and writes the value of its own name under mKeyPath through the
		/// shared Get and Set helpers, with the same defaults when the value is absent.
		/// </summary>
		public string BootParameters { get { return RegistryManager.Get<string>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public string Kernel { get { return RegistryManager.Get<string>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public string Initrd { get { return RegistryManager.Get<string>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public string VirtType { get { return RegistryManager.Get<string>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public string BlockDevice0Name { get { return RegistryManager.Get<string>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public string BlockDevice0Path { get { return RegistryManager.Get<string>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public string BlockDevice1Name { get { return RegistryManager.Get<string>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public string BlockDevice1Path { get { return RegistryManager.Get<string>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public string BlockDevice2Name { get { return RegistryManager.Get<string>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public string BlockDevice2Path { get { return RegistryManager.Get<string>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public string BlockDevice3Name { get { return RegistryManager.Get<string>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public string BlockDevice3Path { get { return RegistryManager.Get<string>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public string BlockDevice4Name { get { return RegistryManager.Get<string>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public string BlockDevice4Path { get { return RegistryManager.Get<string>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public string GpsLatitude { get { return RegistryManager.Get<string>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public string GpsLongitude { get { return RegistryManager.Get<string>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public string SharedFolder0Name { get { return RegistryManager.Get<string>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public string SharedFolder0Path { get { return RegistryManager.Get<string>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public string SharedFolder1Name { get { return RegistryManager.Get<string>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public string SharedFolder1Path { get { return RegistryManager.Get<string>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public string SharedFolder2Name { get { return RegistryManager.Get<string>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public string SharedFolder2Path { get { return RegistryManager.Get<string>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public string SharedFolder3Name { get { return RegistryManager.Get<string>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public string SharedFolder3Path { get { return RegistryManager.Get<string>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public string SharedFolder4Name { get { return RegistryManager.Get<string>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public string SharedFolder4Path { get { return RegistryManager.Get<string>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public string SharedFolder5Name { get { return RegistryManager.Get<string>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public string SharedFolder5Path { get { return RegistryManager.Get<string>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		/// <summary>
		/// Int settings are DWORDs and read as 0 when absent.
		/// </summary>
		public int Memory { get { return RegistryManager.Get<int>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public int DisableRobustness { get { return RegistryManager.Get<int>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public int GlRenderMode { get { return RegistryManager.Get<int>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public int GlMode { get { return RegistryManager.Get<int>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public int Camera { get { return RegistryManager.Get<int>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public int ConfigSynced { get { return RegistryManager.Get<int>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public int HScroll { get { return RegistryManager.Get<int>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public int GpsMode { get { return RegistryManager.Get<int>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public int FileSystem { get { return RegistryManager.Get<int>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public int StopZygoteOnClose { get { return RegistryManager.Get<int>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public int FenceSyncType { get { return RegistryManager.Get<int>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public int FrontendNoClose { get { return RegistryManager.Get<int>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public int GpsSource { get { return RegistryManager.Get<int>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public int GlPort { get { return RegistryManager.Get<int>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public int HostSensorPort { get { return RegistryManager.Get<int>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public int SoftControlBarHeightLandscape { get { return RegistryManager.Get<int>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public int SoftControlBarHeightPortrait { get { return RegistryManager.Get<int>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public int GrabKeyboard { get { return RegistryManager.Get<int>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public int DisableDWM { get { return RegistryManager.Get<int>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public int DisablePcIme { get { return RegistryManager.Get<int>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public int EnableBSTVC { get { return RegistryManager.Get<int>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public int GlHotAttach { get { return RegistryManager.Get<int>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public int ForceVMLegacyMode { get { return RegistryManager.Get<int>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public int FrontendServerPort { get { return RegistryManager.Get<int>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public int BstAndroidPort { get { return RegistryManager.Get<int>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public int Depth { get { return RegistryManager.Get<int>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public int HideBootProgress { get { return RegistryManager.Get<int>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public int WindowWidth { get { return RegistryManager.Get<int>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public int WindowHeight { get { return RegistryManager.Get<int>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public int GuestWidth { get { return RegistryManager.Get<int>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public int GuestHeight { get { return RegistryManager.Get<int>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public int NetworkRedirectTcp5555 { get { return RegistryManager.Get<int>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public int NetworkRedirectTcp6666 { get { return RegistryManager.Get<int>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public int NetworkRedirectTcp7777 { get { return RegistryManager.Get<int>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public int NetworkRedirectTcp9999 { get { return RegistryManager.Get<int>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public int NetworkRedirectUdp12000 { get { return RegistryManager.Get<int>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public int SharedFolder0Writable { get { return RegistryManager.Get<int>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public int SharedFolder1Writable { get { return RegistryManager.Get<int>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public int SharedFolder2Writable { get { return RegistryManager.Get<int>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public int SharedFolder3Writable { get { return RegistryManager.Get<int>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public int SharedFolder4Writable { get { return RegistryManager.Get<int>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public int SharedFolder5Writable { get { return RegistryManager.Get<int>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		/// <summary>
		/// uint settings go through the bit-for-bit int conversion in Get and Set, so values above
		/// int.MaxValue survive the round trip.
		/// </summary>
		public uint TriggerMemoryTrimThreshold { get { return RegistryManager.Get<uint>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		public uint TriggerMemoryTrimTimerInterval { get { return RegistryManager.Get<uint>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
		/// <summary>
		/// A MultiString value, and null when absent.
		/// </summary>
		public string[] NetworkInboundRules { get { return RegistryManager.Get<string[]>(mKeyPath); } set { RegistryManager.Set(mKeyPath, value); } }
	}
}
