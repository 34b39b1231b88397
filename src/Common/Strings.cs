namespace BrilaLix.renviNo.Common
{
	using System.IO;

	/// <summary>
	/// Names and paths of the product shared by the installer steps.
	/// </summary>
	public static class Strings
	{
		public static readonly string Version = typeof(Strings).Assembly.GetName().Version.ToString();

		public const string ProductDisplayName = "BrilaLix";

		/// <summary>
		/// The file-type key of .apk packages under HKEY_CLASSES_ROOT.
		/// </summary>
		public const string ApkHandlerBaseKeyName = ".apk";

		public const string UserInfoBackupFileName = "BrilaLixUserInfo.txt";

		public static string ProductIconCompletePath
		{
			get { return Path.Combine(RegistryManager.Instance.InstallDir, "ProductLogo.ico"); }
		}

		public static string GetBstAndroidDir(string vmName)
		{
			return Path.Combine(RegistryManager.Instance.DataDir, vmName);
		}
	}
}
