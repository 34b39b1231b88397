/*
 * A plain data bag that XmlSerializer fills from the settings file and that is handed to each
 * installer step. Each property maps to an element of the same name, and an absent element leaves
 * the C# default of null, 0 or false.
 */
namespace BrilaLix.renviNo.Installer
{
	/// <summary>
	/// The folders, VMs and choices of one install, read from the settings file.
	/// </summary>
	public class InstallerProperties
	{
		public string InstallDir { get; set; }
		public string DataDir { get; set; }
		public string BackupInstallDir { get; set; }
		public string BackupDataDir { get; set; }
		public string DefaultInstallDir { get; set; }
		public string DefaultDataDir { get; set; }
		/// <summary>
		/// The VM names; each gets its own settings under the registry's Guests subkey.
		/// </summary>
		public string[] VmList { get; set; }
		public string CloudHost { get; set; }
		public string CloudHost2 { get; set; }
		public string InstallerExeName { get; set; }
		public int GlMode { get; set; }
		public int GlRenderMode { get; set; }
		public bool GLES3 { get; set; }
		public bool IsNewGuid { get; set; }
		public bool IsUpgradeScenario { get; set; }
		public bool IsPartialUpgrade { get; set; }
		public bool IsSDCardPresent { get; set; }
		public bool IsTwUpgrade { get; set; }
		public bool IsBgpUpgradeFromOldBs3Structure { get; set; }
		public bool IsSystemInfoStatsSent { get; set; }
		public bool IsPrevInstallationRegistryPermissionWithFullAccess { get; set; }
	}
}
