namespace BrilaLix.renviNo.Common.Interop
{
	using System;
	using Microsoft.Win32;

	/// <summary>
	/// The user's guid, kept across reinstalls by a backup under the current user's key.
	/// </summary>
	public static class UUID
	{
		/// <summary>
		/// Gives the previous guid from the product key, else from its backup, else a new one,
		/// and writes the backup.
		/// </summary>
		public static void GetGuidAndMakeBackup(out string guid, out bool isNewGuid)
		{
			string backupKeyPath = RegistryManager.Instance.BaseKeyPath;
			guid = RegistryManager.Instance.UserGuid;
			using (RegistryKey backupKey = Registry.CurrentUser.CreateSubKey(backupKeyPath))
			{
				if (string.IsNullOrEmpty(guid))
				{
					guid = backupKey.GetValue("UserGuid") as string;
				}
				isNewGuid = string.IsNullOrEmpty(guid);
				if (isNewGuid)
				{
					guid = Guid.NewGuid().ToString();
				}
				backupKey.SetValue("UserGuid", guid, RegistryValueKind.String);
			}
			Logger.Info("User guid {0}, new: {1}", guid, isNewGuid);
		}
	}
}
