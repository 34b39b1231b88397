/*
 * Writes the installation's settings into the registry: install and data paths, version numbers,
 * user GUID, feature flags and, for each VM, a kernel command line, block devices, ports and
 * shared folders. CreateRegistry fills the RegistryManager singleton step by step; the order
 * matters because later steps read values set earlier, such as the cloud host used by the stats
 * check. SetAutorunReg and SetApkHandlerOpenWithRegistry are separate entry points that write the
 * user's Run key and the APK file association. All paths come from the InstallerProperties object
 * passed to the constructor.
 */
namespace BrilaLix.renviNo.Installer
{
	using System;
	using System.Globalization;
	using System.IO;
	using BrilaLix.renviNo.Common;
	using BrilaLix.renviNo.Common.HTTP;
	using BrilaLix.renviNo.Common.Interop;
	using BrilaLix.renviNo.InstallerUtils;
	using BrilaLix.renviNo.VmInstanceCommon;
	using CodeTitans.JSon;
	using Microsoft.Win32;

	/// <summary>
	/// Writes the product and guest VM settings to the registry.
	/// </summary>
	class CreateBrilalixRegistry
	{
		/// <summary>
		/// Windows shell CSIDL folder ids, passed to InstallerUtils.GetFolderPath to resolve the
		/// all-users Documents and Pictures folders for shared folders 2 and 4.
		/// </summary>
		const int CSIDL_COMMON_DOCUMENTS = 0x002e;
		const int CSIDL_COMMON_PICTURES = 0x0036;

		/// <summary>
		/// Set once in the constructor; read for paths, the VM list and GLES3 by CreateRegistry,
		/// and for InstallDir by SetAutorunReg and SetApkHandlerOpenWithRegistry.
		/// </summary>
		InstallerProperties installerProperties;

		/// <summary>
		/// Initializes a new instance of the <see cref="CreateBrilalixRegistry"/> class.
		/// </summary>
		/// <param name="installerProperties">installer properties containing all pathes and vm list</param>
		public CreateBrilalixRegistry(InstallerProperties installerProperties)
		{
			this.installerProperties = installerProperties;
		}

		/// <summary>
		/// Creates the product and guest VM registry entries.
		/// </summary>
		/// <param name="installerProperties">installer properties containing all pathes and vm list</param>
		/// <returns>Returns true if success, else returns false.</returns>
		public bool CreateRegistry(InstallerProperties installerProperties)
		{
			// Any exception thrown in this block, including from the Version parsing, the VM-name
			// index parsing or RestoreUserInfoRegistry, is logged and turned into a false return.
			// Unqualified installerProperties below is the method parameter, while
			// this.installerProperties is the object given to the constructor; both are read.
			try
			{
				bool isNewGuid = false;
				string userGuid = string.Empty;
				// Gets the user GUID and reports whether it was newly created; the flag is stored
				// on the properties, and the GUID is written to UserGuid and into the boot
				// parameters below.
				UUID.GetGuidAndMakeBackup(out userGuid, out isNewGuid);
				this.installerProperties.IsNewGuid = isNewGuid;

				string logDir = Path.Combine(this.installerProperties.DataDir, "Logs\\");
				string dataDir = this.installerProperties.DataDir;
				string installDir = this.installerProperties.InstallDir;
				// UserDefinedDir is the parent of the data directory, e.g. a DataDir of
				// C:\P\Engine gives C:\P.
				string userDefinedDir = Directory.GetParent(dataDir).ToString();

				string[] versionParts = Strings.Version.Split('.');
				RegistryManager.Instance.InstallDir = installDir + "\\";
				RegistryManager.Instance.DataDir = dataDir + "\\";
				RegistryManager.Instance.UserDefinedDir = userDefinedDir;
				RegistryManager.Instance.LogDir = logDir;

				RegistryManager.Instance.InstallPlatform = "Desktop";
				RegistryManager.Instance.Version = Strings.Version;
				RegistryManager.Instance.VersionMajor = int.Parse(versionParts[0]);
				RegistryManager.Instance.VersionMinor = int.Parse(versionParts[1]);
				RegistryManager.Instance.VersionPatch = int.Parse(versionParts[2]);
				RegistryManager.Instance.VersionBuild = int.Parse(versionParts[3]);
				RegistryManager.Instance.UserGuid = userGuid;

				RegistryManager.Instance.IsUpgrade = installerProperties.IsUpgradeScenario;
				// Host must be set before IsSendBotsCheckStats runs, since that call builds its
				// request from RegistryManager.Instance.Host.
				RegistryManager.Instance.Host = installerProperties.CloudHost;
				RegistryManager.Instance.Host2 = installerProperties.CloudHost2;
				RegistryManager.Instance.TroubleshooterDuration = 10;
				RegistryManager.Instance.TroubleshooterFrequency = 2;

				if (Oem.Instance.IsRestoreUserInfoFromTemp)
				{
					RestoreUserInfoRegistry();
				}

				//Port corresponding to VM 0
				RegistryManager.Instance.AgentServerPort = 2861;
				RegistryManager.Instance.SystemInfoStats2 = 1;
				RegistryManager.Instance.SystemStats = (installerProperties.IsSystemInfoStatsSent ? 1 : 0);
				RegistryManager.Instance.Oem = Oem.Instance.OEM;
				RegistryManager.Instance.VmList = installerProperties.VmList;
				RegistryManager.Instance.GlLegacyTransportConfig = 0;
				RegistryManager.Instance.GlPlusTransportConfig = 3;
				// Makes a network request to the cloud host; any failure or non-"true" answer
				// stores 0.
				RegistryManager.Instance.SendBotsCheckStats = IsSendBotsCheckStats();

				RegistryManager.Instance.CurrentEngine = EngineState.Inactive.ToString(); 
				Logger.Info("Setting engine preference to {0}",Oem.Instance.EnginePreference);
				RegistryManager.Instance.EnginePreference = Oem.Instance.EnginePreference; 
				RegistryManager.Instance.IsTimelineStatsEnabled = (int)TimelineStatsState.Disabled;
				uint windowsFeaturesLow, windowsFeaturesHigh;
				// The OEM feature value is split into two uint halves; the casts to int are
				// unchecked, so a half above int.MaxValue is stored as a negative number.
				Features.GetHighLowFeatures(Oem.Instance.WindowsOEMFeatures, out windowsFeaturesHigh, out windowsFeaturesLow);
				RegistryManager.Instance.Features = (int)windowsFeaturesLow;
				RegistryManager.Instance.FeaturesHigh = (int)windowsFeaturesHigh;

				// Builds a JSON object such as
				// {"engine_enabled":"Inactive","legacy_reason":"","cpu_hvm":"Enabled","bios_hvm":"Enabled"},
				// since each enum's ToString gives the member name.
				var jsonWriter = new JSonWriter();
				jsonWriter.WriteObjectBegin();
				jsonWriter.WriteMember("engine_enabled", EngineState.Inactive.ToString());
				jsonWriter.WriteMember("legacy_reason", "");
				jsonWriter.WriteMember("cpu_hvm", CpuHvmState.Enabled.ToString());
				jsonWriter.WriteMember("bios_hvm", BiosHvmState.Enabled.ToString());
				jsonWriter.WriteObjectEnd();
				RegistryManager.Instance.DeviceCaps = jsonWriter.ToString();

				if (!string.IsNullOrEmpty(installerProperties.InstallerExeName))
				{
					RegistryManager.Instance.CampaignName = installerProperties.InstallerExeName;
				}

				// The device names here must match the BlockDevice names set for each VM in the
				// loop below: sda1 Root, sdb1 Data, sdc1 Prebundled.
				string bootParams = "ROOT=/dev/sda1 SRC=/android DATA=/dev/sdb1 PREBUNDLEDAPPSFS=/dev/sdc1 HOST=WIN bstandroidport=9999 GlMode=1";

				// When an SD card image is kept on upgrade, SDCARD takes sdc1 and the prebundled
				// image moves to sdd1, matching BlockDevice2 and BlockDevice3 in the loop.
				if (installerProperties.IsUpgradeScenario && installerProperties.IsSDCardPresent)
				{
					bootParams = "ROOT=/dev/sda1 SRC=/android DATA=/dev/sdb1 SDCARD=/dev/sdc1  PREBUNDLEDAPPSFS=/dev/sdd1 HOST=WIN bstandroidport=9999 GlMode=1";
				}


				// The culture name, e.g. "en-US", is used both as the LANG boot parameter and as
				// input to the code and country lookup; a set feature bit forces "zh-CN" instead.
				string lang = System.Globalization.CultureInfo.CurrentCulture.Name;
				if(Features.IsFeatureEnabled(4194304ul))
				{
					lang = "zh-CN";
				}
				string country = null;
				string caCode = null;
				string caSelector = null;
				string pCode = null;
				string noDroidG = null;

				string deviceDpiInfo = string.Empty;
				string deviceCategory = string.Empty;
				// An upgrade passes the category "upgrade" to the lookup; a fresh install passes
				// an empty category.
				if(installerProperties.IsUpgradeScenario)
				{
					deviceCategory = "upgrade";
				}
				Utils.GetCodesAndCountryInfo(out caCode, out pCode, out country, out caSelector, out noDroidG, lang, deviceCategory, deviceDpiInfo);

				string dns2 = Oem.Instance.DNSValue;
				string androidFeatureBits = Oem.Instance.AndroidFeatureBits.ToString();

				// Appends version, OEM, language, country, codes, feature bits, DNS2 and GUID to
				// the base parameters as space-separated KEY=value pairs.
				bootParams = string.Format("{0} VERSION={1} OEM={2} LANG={3} country={4} caCode={5} pcode={6} OEMFEATURES={7} DNS2={8} GUID={9}",
					bootParams, Strings.Version, Oem.Instance.OEM, lang, country, caCode, pCode, androidFeatureBits, dns2, userGuid);

				// caSelector and noDroidG are appended only when non-empty, so the guest sees
				// these keys only when the lookup supplied a value.
				if(!caSelector.Equals(""))
				{
					Logger.Info("caSelector value present, appending in bootparams");
					bootParams = string.Format("{0} caSelector={1}",bootParams,caSelector);
				}
				if(!noDroidG.Equals(""))
				{
					Logger.Info("noDroidG value present, appending in bootparams");
					bootParams =string.Format("{0} noChangesDroidG={1}",bootParams,noDroidG);
				}

				bootParams = string.Format("{0} appsfeatures={1}", bootParams, Oem.Instance.AppsOEMFeaturesBits.ToString());

				//Param to disable smap and smep in guest android kernel
				bootParams = string.Format("{0} nosmap nosmep",bootParams);

				// UPGRADE=/dev/sde1 pairs with BlockDevice4 sde1, which the loop points at
				// Update.vdi for a partial upgrade.
				if (installerProperties.IsPartialUpgrade)
				{
					bootParams = string.Format("{0} UPGRADE=/dev/sde1",bootParams);
				}

				if (!string.IsNullOrEmpty(Oem.Instance.CustomDPI))
				{
					bootParams = string.Format("{0} DPI={1}", bootParams, Oem.Instance.CustomDPI);
				}

				bootParams = string.Format("{0} GlTransport=3", bootParams);

				if (this.installerProperties.GLES3)
				{
					bootParams = string.Format("{0} GLES3", bootParams);
					RegistryManager.Instance.GLES3 = true;
				}

				// Only the first VM in VmList gets the first-VM memory allocation; the flag is
				// cleared after that VM's Memory is set.
				bool androidMemoryAllocationForFirstVM = true;
				foreach (string vm in this.installerProperties.VmList)
				{
					string dataInst = Path.Combine(dataDir, vm);
					dataInst = dataInst + "\\";

					string initrd = Path.Combine(dataInst, "initrd.img");
					string kernel = Path.Combine(dataInst, "kernel.elf");

					// Every VM gets the same bootParams string, including the guest-side
					// bstandroidport=9999; VMs are told apart only by the host ports set below.
					RegistryManager.Instance.mVmKeys[vm].BootParameters = bootParams;
					RegistryManager.Instance.mVmKeys[vm].Memory = Utils.GetAndroidVMMemory(androidMemoryAllocationForFirstVM);
					RegistryManager.Instance.mVmKeys[vm].Kernel = kernel;
					RegistryManager.Instance.mVmKeys[vm].Initrd = initrd;
					RegistryManager.Instance.mVmKeys[vm].DisableRobustness = 1;
					RegistryManager.Instance.mVmKeys[vm].VirtType = "legacy";
					androidMemoryAllocationForFirstVM = false;
					//Other properties propagated to registry go here
					RegistryManager.Instance.mVmKeys[vm].BlockDevice0Name = "sda1";
					RegistryManager.Instance.mVmKeys[vm].BlockDevice0Path = dataInst + "Root" + ".vdi";
					RegistryManager.Instance.mVmKeys[vm].BlockDevice1Name = "sdb1";
					RegistryManager.Instance.mVmKeys[vm].BlockDevice1Path = dataInst + "Data" + ".vdi";
					RegistryManager.Instance.mVmKeys[vm].BlockDevice2Name = "sdc1";
					RegistryManager.Instance.mVmKeys[vm].BlockDevice2Path = dataInst + "Prebundled" + ".vdi";

					// Overwrites BlockDevice2Path with the SD card image and adds sdd1 for the
					// prebundled image, keeping the device order the same as in the boot
					// parameters.
					if (installerProperties.IsUpgradeScenario && installerProperties.IsSDCardPresent)
					{
						RegistryManager.Instance.mVmKeys[vm].BlockDevice2Path = dataInst + "SDCard" + ".vdi";
						RegistryManager.Instance.mVmKeys[vm].BlockDevice3Name = "sdd1";
						RegistryManager.Instance.mVmKeys[vm].BlockDevice3Path = dataInst + "Prebundled" + ".vdi";

					}

					if (installerProperties.IsPartialUpgrade)
					{
						Logger.Info("Making partial upgrade block device 4");
						string partialUpdatePath = Path.Combine(Strings.GetBstAndroidDir("Android"), "Update.vdi");
						RegistryManager.Instance.mVmKeys[vm].BlockDevice4Name = "sde1";
						RegistryManager.Instance.mVmKeys[vm].BlockDevice4Path = partialUpdatePath;
					}

					// The VM index is the number after the first underscore: "Android_2" gives 2,
					// a name with no underscore gives 0, and a non-numeric suffix throws.
					int vmIndex = 0;
					if (vm.Contains("_"))
					{
						vmIndex = System.Convert.ToInt32(vm.Split('_')[1]);
					}

					// Each VM's host ports are offset by ten per index, e.g. index 2 gives android
					// 10019, adb 5575, tcp 6686 and 7797, udp 12020, sensor 3886 and GL 3921.
					int androidPort = 9999 + (vmIndex * 10);
					int adbPort = 5555 + (vmIndex * 10);
					int tcp6666Port = 6666 + (vmIndex * 10);
					int tcp7777Port = 7777 + (vmIndex * 10);
					int udpPort = 12000 + (vmIndex * 10);
					int hostSensorPort = 3866 + (vmIndex * 10);
					int hostGlPort = 3901 + (vmIndex * 10);

					Logger.Info("the android Port is {0} adbPort is {1} tcp6666 port is {2} tcp7777 port is {3} udpPort is {4} hostSensorPort is {5} hostGlPort is {6}", androidPort, adbPort, tcp6666Port, tcp7777Port, udpPort, hostSensorPort, hostGlPort);

					RegistryManager.Instance.mVmKeys[vm].GlRenderMode = this.installerProperties.GlRenderMode;
					RegistryManager.Instance.mVmKeys[vm].GlMode = this.installerProperties.GlMode;
					RegistryManager.Instance.mVmKeys[vm].Camera = 1;
					RegistryManager.Instance.mVmKeys[vm].ConfigSynced = 0;
					RegistryManager.Instance.mVmKeys[vm].HScroll = 1;
					RegistryManager.Instance.mVmKeys[vm].GpsMode = 1;
					RegistryManager.Instance.mVmKeys[vm].FileSystem = 1;
					RegistryManager.Instance.mVmKeys[vm].StopZygoteOnClose = 0;
					RegistryManager.Instance.mVmKeys[vm].FenceSyncType = 1;
					RegistryManager.Instance.mVmKeys[vm].FrontendNoClose = 0;
					RegistryManager.Instance.mVmKeys[vm].GpsSource = 0;
					RegistryManager.Instance.mVmKeys[vm].GpsLatitude = ""; 
					RegistryManager.Instance.mVmKeys[vm].GpsLongitude = "";
					RegistryManager.Instance.mVmKeys[vm].GlPort = hostGlPort; 
					RegistryManager.Instance.mVmKeys[vm].HostSensorPort = hostSensorPort;
					RegistryManager.Instance.mVmKeys[vm].SoftControlBarHeightLandscape = 0;
					RegistryManager.Instance.mVmKeys[vm].SoftControlBarHeightPortrait = 0; 
					RegistryManager.Instance.mVmKeys[vm].GrabKeyboard = 0; 
					RegistryManager.Instance.mVmKeys[vm].DisableDWM = 0; 
					RegistryManager.Instance.mVmKeys[vm].DisablePcIme = 0;
					RegistryManager.Instance.mVmKeys[vm].EnableBSTVC = 0; 
					RegistryManager.Instance.mVmKeys[vm].GlHotAttach = 0;
					RegistryManager.Instance.mVmKeys[vm].ForceVMLegacyMode = 1;
					RegistryManager.Instance.mVmKeys[vm].FrontendServerPort = 2871;

					RegistryManager.Instance.mVmKeys[vm].BstAndroidPort = androidPort;

					RegistryManager.Instance.mVmKeys[vm].TriggerMemoryTrimThreshold = 700;
					RegistryManager.Instance.mVmKeys[vm].TriggerMemoryTrimTimerInterval = 60000;

					//Setting resolution values
					int windowWidth = 0, windowHeight = 0, guestWidth = 0, guestHeight = 0;
					InstallerUtils.GetScreenResolution(ref windowWidth, ref windowHeight, ref guestWidth, ref guestHeight);

					RegistryManager.Instance.mVmKeys[vm].Depth = 16;
					RegistryManager.Instance.mVmKeys[vm].HideBootProgress = 1;
					RegistryManager.Instance.mVmKeys[vm].WindowWidth = windowWidth;
					RegistryManager.Instance.mVmKeys[vm].WindowHeight = windowHeight;
					RegistryManager.Instance.mVmKeys[vm].GuestWidth = guestWidth;
					RegistryManager.Instance.mVmKeys[vm].GuestHeight = guestHeight;


					// Each rule maps a fixed guest port to this VM's host port, e.g. for index 2
					// "tcp:5555:5575" and "udp:12000:12020"; the NetworkRedirect values repeat the
					// same host ports.
					RegistryManager.Instance.mVmKeys[vm].NetworkInboundRules = new string[] {
		"tcp:5555:" + adbPort,
		"tcp:6666:" + tcp6666Port,
		"tcp:7777:" + tcp7777Port,
		"tcp:9999:" + androidPort,
		"udp:12000:" + udpPort
		};
					RegistryManager.Instance.mVmKeys[vm].NetworkRedirectTcp5555 = adbPort;
					RegistryManager.Instance.mVmKeys[vm].NetworkRedirectTcp6666 = tcp6666Port;
					RegistryManager.Instance.mVmKeys[vm].NetworkRedirectTcp7777 = tcp7777Port;
					RegistryManager.Instance.mVmKeys[vm].NetworkRedirectTcp9999 = androidPort;
					RegistryManager.Instance.mVmKeys[vm].NetworkRedirectUdp12000 = udpPort;

					// SHARED FOLDER SETTINGS
					string sharedFolder = Path.Combine(dataDir, "UserData\\SharedFolder\\");
					// Six shared folders are configured, all writable: two under the data
					// directory, the current user's Pictures and Documents, and the public
					// Pictures and Documents.
					RegistryManager.Instance.mVmKeys[vm].SharedFolder0Name = "BstSharedFolder";
					RegistryManager.Instance.mVmKeys[vm].SharedFolder0Path = sharedFolder;
					RegistryManager.Instance.mVmKeys[vm].SharedFolder0Writable = 1;

					string myPictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
					RegistryManager.Instance.mVmKeys[vm].SharedFolder1Name = "Pictures";
					RegistryManager.Instance.mVmKeys[vm].SharedFolder1Path = myPictures;
					RegistryManager.Instance.mVmKeys[vm].SharedFolder1Writable = 1;

					string commonPictures = InstallerUtils.GetFolderPath(CSIDL_COMMON_PICTURES);
					RegistryManager.Instance.mVmKeys[vm].SharedFolder2Name = "PublicPictures";
					RegistryManager.Instance.mVmKeys[vm].SharedFolder2Path = commonPictures;
					RegistryManager.Instance.mVmKeys[vm].SharedFolder2Writable = 1;

					string myDocuments = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
					RegistryManager.Instance.mVmKeys[vm].SharedFolder3Name = "Documents";
					RegistryManager.Instance.mVmKeys[vm].SharedFolder3Path = myDocuments;
					RegistryManager.Instance.mVmKeys[vm].SharedFolder3Writable = 1;

					string commonDocuments = InstallerUtils.GetFolderPath(CSIDL_COMMON_DOCUMENTS);
					RegistryManager.Instance.mVmKeys[vm].SharedFolder4Name = "PublicDocuments";
					RegistryManager.Instance.mVmKeys[vm].SharedFolder4Path = commonDocuments;
					RegistryManager.Instance.mVmKeys[vm].SharedFolder4Writable = 1;

					string inputMapperFolderPath = Path.Combine(dataDir, "UserData\\InputMapper");
					RegistryManager.Instance.mVmKeys[vm].SharedFolder5Name = "InputMapper";
					RegistryManager.Instance.mVmKeys[vm].SharedFolder5Path = inputMapperFolderPath;
					RegistryManager.Instance.mVmKeys[vm].SharedFolder5Writable = 1;
				}

				//Hardcoding Logrotator name
				RegistryManager.Instance.LogRotatorBacklogCount = 5;
				RegistryManager.Instance.LogRotatorMaxSize = 8 * 1024;
				// Each rule is "log file|rotated name pattern|EVENT:event names", with %NUM% for
				// the rotation number and several event names separated by commas, as in the
				// second rule.
				RegistryManager.Instance.LogRotatorRules = new string[] {
		"Core.log|Core-%NUM%.log"+"|"+"EVENT:Global\\BrilaLix_Core_Service_LogRotate_Event",
		"BrilaLixUsers.log|BrilaLixUsers-%NUM%.log"+"|"+"EVENT:Global\\BrilaLix_LogRotate_Frontend,"+"Global\\BrilaLix_LogRotate_Agent",
		"BrilaLixUpdater.log|BrilaLixUpdater-%NUM%.log"+"|"+"EVENT:Global\\BrilaLix_LogRotate_Updater"
		};
				RegistryManager.Instance.LogRotatorInterval = 1;

				// The updater manifest URL is one of two hosts, chosen by a feature bit, followed
				// by "manifest_", the version and the OEM name.
				if (Features.IsFeatureEnabled(536870912ul))
				{
					RegistryManager.Instance.UpdaterManifestUrl = "http://cdn-cn.example/updates/manifest_" +
						Strings.Version + "_" + Oem.Instance.OEM;
				}
				else
				{
					RegistryManager.Instance.UpdaterManifestUrl = "http://cdn3.example/updates/manifest_" +
					Strings.Version + "_" + Oem.Instance.OEM;
				}

				RegistryManager.Instance.SetAccessPermissions(false);

				return true;
			}
			catch (Exception e)
			{
				// Any exception from the steps above ends up here, leaving whatever
				// RegistryManager values were set before it.
				Logger.Error("Got error in creating registry err:{0}", e.ToString());
				return false;
			}
		}

		/// <summary>
		/// Returns 1 only if the host's stats endpoint answers with JSON whose "success" member,
		/// trimmed, is exactly "true"; any other answer, timeout, parse error or missing member
		/// returns 0.
		/// </summary>
		private int IsSendBotsCheckStats()
		{
			try
			{ 
				string url = RegistryManager.Instance.Host + "/stats/enable_btstats";

				// The 2000 read/write timeout keeps a slow or unreachable host from stalling
				// registry creation for long.
				string resp = Client.Get(url, null, doCompress: false,
						readWriteTimeOut: 2000, userAgent: "Android");
				Logger.Info("enable_btStats response is {0}", resp);

				var reader = new JSonReader();
				IJSonObject jsonObject = reader.ReadAsJSonObject(resp);
				string sendBotsCheckStats = jsonObject["success"].StringValue.Trim();

				if (sendBotsCheckStats == "true")
				{
					return 1;
				}
			}
			catch (Exception e)
			{
				Logger.Error("Got exception in checking bots check stats {0}", e.ToString());
			}
			return 0;
		}
		/// <summary>
		/// Adds a value named "&lt;product display name&gt; Agent" to the current user's Run key,
		/// so Windows starts HD-Agent.exe at that user's logon. Failures are logged and swallowed,
		/// so the caller cannot tell whether it worked.
		/// </summary>
		public void SetAutorunReg()
		{
			Logger.Info("SetAutorunReg called");
			try
			{
				string productName = Strings.ProductDisplayName;
				string regPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
				// The path is quoted so that an install directory containing spaces still runs as
				// one command.
				string val = "\"" + Path.Combine(this.installerProperties.InstallDir, "HD-Agent.exe") + "\"";
				string keyName = string.Format("{0} Agent", productName);
				RegistryKey key = Registry.CurrentUser.CreateSubKey(regPath);
				key.SetValue(keyName, val);
				key.Close();
			}
			catch (Exception err)
			{
				Logger.Info(err.ToString());
			}
			Logger.Info("SetAutorunReg end.");
		}

		/// <summary>
		/// Registers the APK file association under HKEY_CLASSES_ROOT: a description, icon, default
		/// verb "open" and its command running HD-ApkHandler.exe. Unlike SetAutorunReg, nothing is
		/// caught here, so a registry error reaches the caller and keys written earlier stay in
		/// place.
		/// </summary>
		public void SetApkHandlerOpenWithRegistry()
		{
			Logger.Info("SetApkHanderOpenWithRegistry start");
			string baseKey = Strings.ApkHandlerBaseKeyName;

			using (RegistryKey regKey = Registry.ClassesRoot.CreateSubKey(baseKey))
			{
				regKey.SetValue("", String.Format("{0} Android Package File", Strings.ProductDisplayName));
			}
			using (RegistryKey regKey = Registry.ClassesRoot.CreateSubKey(baseKey + @"\DefaultIcon"))
			{
				regKey.SetValue("", Strings.ProductIconCompletePath);
			}
			// Setting the Shell key's default value to "open" makes that verb the action on
			// double-click.
			using (RegistryKey regKey = Registry.ClassesRoot.CreateSubKey(baseKey + @"\Shell"))
			{
				regKey.SetValue("", "open");
			}
			using (RegistryKey regKey = Registry.ClassesRoot.CreateSubKey(baseKey + @"\Shell\open"))
			{
				regKey.SetValue("", String.Format("Open with {0} APK Installer", Strings.ProductDisplayName));
			}
			using (RegistryKey regKey = Registry.ClassesRoot.CreateSubKey(baseKey + @"\Shell\open\command"))
			{
				string assemblyExe = Path.Combine(this.installerProperties.InstallDir, "HD-ApkHandler.exe");
				// Both the executable path and the package argument "%1" are quoted, as either may hold spaces.
				string val = string.Format("\"{0}\" \"%1\"", assemblyExe);
				regKey.SetValue("", val);
			}
			Logger.Info("SetApkHanderOpenWithRegistry end");
		}

		/// <summary>
		/// Restores email, token and premium flag from a temp file written earlier, one "Key value"
		/// pair per line; keys it does not know are ignored.
		/// </summary>
		void RestoreUserInfoRegistry()
		{
			string tempPath = System.IO.Path.GetTempPath();
			string filePath = System.IO.Path.Combine(tempPath, Strings.UserInfoBackupFileName);
			if(System.IO.File.Exists(filePath))
			{
				Logger.Info("the user info temp file exists : " + filePath);
				// Reading the file happens outside the try, so a read error propagates to
				// CreateRegistry, which then returns false.
				string []fileData = System.IO.File.ReadAllLines(filePath);
				try
				{
					foreach (string dataLine in fileData)
					{
						// Only the text between the first and second space becomes the value, so a
						// value containing spaces is cut short; a line with no space throws and
						// ends the loop.
						string []lineData = dataLine.Split(' ');
						string key = lineData[0];
						string value = lineData[1];
						switch(key)
						{
							case "RegisteredEmail":
								RegistryManager.Instance.RegisteredEmail = value;
								Logger.Info("email : " + value);
								break;
							case "Token":
								RegistryManager.Instance.Token = value;
								Logger.Info("token restored");
								break;
							case "IsPremium":
								// Convert.ToBoolean accepts "True" or "False" in any case; any
								// other text throws a FormatException.
								RegistryManager.Instance.IsPremium = Convert.ToBoolean(value);
								Logger.Info("ispremium : " + value);
								break;
						}
					}
					// The file is deleted only after every line has been read without error; on
					// any exception it stays in the temp folder.
					System.IO.File.Delete(filePath);
				}
				catch(Exception e)
				{
				 	Logger.Info(String.Format("Error Occured, Err: {0}", e.ToString()));
				}
			} 
			else
			{
				Logger.Info("the user info file does not exist : " + filePath);
			}
		}
	}
}
