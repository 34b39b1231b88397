namespace BrilaLix.renviNo.Common
{
	using System;
	using System.Collections.Generic;
	using System.IO;

	/// <summary>
	/// Saves what a reinstall must keep from the previous installation.
	/// </summary>
	public class BSData
	{
		/// <summary>
		/// The temp file with the previous caCode, pCode and caSelector, as key value lines.
		/// </summary>
		internal const string CodesBackupFileName = "BrilaLixCodes.txt";

		/// <summary>
		/// Writes the signed-in user's email, token and premium flag to the user info file in the
		/// temp folder, the file that the registry step restores them from.
		/// </summary>
		public void BackUpUserInfo()
		{
			string email = RegistryManager.Instance.RegisteredEmail;
			if (string.IsNullOrEmpty(email))
			{
				Logger.Info("No signed-in user to back up");
				return;
			}
			WriteBackupFile(Strings.UserInfoBackupFileName, new List<string> {
				"RegisteredEmail " + email,
				"Token " + RegistryManager.Instance.Token,
				"IsPremium " + RegistryManager.Instance.IsPremium });
		}

		/// <summary>
		/// Saves the caCode, pcode and caSelector of the previous boot parameters, so that the
		/// registry step still has them when the cloud host cannot be reached.
		/// </summary>
		public void BackUpCaCodePCodeNCaSelector()
		{
			string[] vmList = RegistryManager.Instance.VmList;
			if (vmList == null || vmList.Length == 0)
			{
				Logger.Info("No previous VM to back up codes from");
				return;
			}
			List<string> lines = new List<string>();
			string bootParameters = RegistryManager.Instance.mVmKeys[vmList[0]].BootParameters ?? "";
			foreach (string param in bootParameters.Split(' '))
			{
				string[] pair = param.Split(new char[] { '=' }, 2);
				if (pair.Length == 2 && pair[1] != "" && (pair[0] == "caCode" || pair[0] == "pcode" || pair[0] == "caSelector"))
				{
					lines.Add(pair[0] + " " + pair[1]);
				}
			}
			WriteBackupFile(CodesBackupFileName, lines);
		}

		/// <summary>
		/// Copies the folder with all its files and subfolders.
		/// </summary>
		/// <returns>false, logged, when any part cannot be copied.</returns>
		public bool BackUpPreviousFoldersDuringUpgrade(string srcDir, string dstDir)
		{
			Logger.Info("Backing up {0} to {1}", srcDir, dstDir);
			try
			{
				CopyFolder(srcDir, dstDir);
				return true;
			}
			catch (Exception e)
			{
				Logger.Error("Could not back up {0}: {1}", srcDir, e.Message);
				return false;
			}
		}

		static void CopyFolder(string srcDir, string dstDir)
		{
			string[] files = Directory.GetFiles(srcDir);
			Directory.CreateDirectory(dstDir);
			foreach (string file in files)
			{
				File.Copy(file, Path.Combine(dstDir, Path.GetFileName(file)), true);
			}
			foreach (string dir in Directory.GetDirectories(srcDir))
			{
				CopyFolder(dir, Path.Combine(dstDir, Path.GetFileName(dir)));
			}
		}

		static void WriteBackupFile(string fileName, List<string> lines)
		{
			string filePath = Path.Combine(Path.GetTempPath(), fileName);
			File.WriteAllLines(filePath, lines);
			Logger.Info("Backed up {0} values to {1}", lines.Count, filePath);
		}
	}
}
