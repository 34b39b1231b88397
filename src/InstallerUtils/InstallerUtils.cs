namespace BrilaLix.renviNo.InstallerUtils
{
	using System;
	using System.Drawing;
	using System.IO;
	using System.Linq;
	using System.Text;
	using System.Windows.Forms;
	using BrilaLix.renviNo.Common;
	using Microsoft.Win32;

	public static class InstallerUtils
	{
		/// <summary>
		/// Set when an upgrade failed because the disk was full.
		/// </summary>
		public static bool sDiskFullFlag;

		/// <summary>
		/// Exports HKEY_LOCAL_MACHINE\&lt;baseKeyPath&gt; with its subkeys to a .reg file in the temp
		/// folder. Without full access to the key, access is granted first so that it can be read.
		/// </summary>
		/// <returns>false when the key is absent or the export fails.</returns>
		public static bool BackUpRegFile(string baseKeyPath, bool fullAccess)
		{
			try
			{
				if (!fullAccess)
				{
					RegistryManager.Instance.SetAccessPermissions(true);
				}
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(baseKeyPath))
				{
					if (key == null)
					{
						Logger.Error("No registry key {0} to back up", baseKeyPath);
						return false;
					}
					StringBuilder regFile = new StringBuilder("Windows Registry Editor Version 5.00\r\n");
					ExportKey(key, regFile);
					string regFilePath = Path.Combine(Path.GetTempPath(), Strings.ProductDisplayName + "RegistryBackup.reg");
					File.WriteAllText(regFilePath, regFile.ToString(), Encoding.Unicode);
					Logger.Info("Registry backed up to {0}", regFilePath);
					return true;
				}
			}
			catch (Exception e)
			{
				Logger.Error("Could not back up registry key {0}: {1}", baseKeyPath, e.ToString());
				return false;
			}
		}

		static void ExportKey(RegistryKey key, StringBuilder regFile)
		{
			regFile.AppendFormat("\r\n[{0}]\r\n", key.Name);
			foreach (string name in key.GetValueNames())
			{
				string quotedName = name == "" ? "@" : Quote(name);
				object value = key.GetValue(name);
				switch (key.GetValueKind(name))
				{
					case RegistryValueKind.DWord:
						regFile.AppendFormat("{0}=dword:{1:x8}\r\n", quotedName, (int)value);
						break;
					case RegistryValueKind.MultiString:
						byte[] data = Encoding.Unicode.GetBytes(string.Join("\0", (string[])value) + "\0\0");
						regFile.AppendFormat("{0}=hex(7):{1}\r\n", quotedName, string.Join(",", data.Select(b => b.ToString("x2"))));
						break;
					default:
						regFile.AppendFormat("{0}={1}\r\n", quotedName, Quote(value.ToString()));
						break;
				}
			}
			foreach (string subKeyName in key.GetSubKeyNames())
			{
				using (RegistryKey subKey = key.OpenSubKey(subKeyName))
				{
					ExportKey(subKey, regFile);
				}
			}
		}

		static string Quote(string text)
		{
			return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
		}

		/// <summary>
		/// Ends the product's processes, so that none of them holds its files or changes its
		/// registry values.
		/// </summary>
		public static void QuitBrilalixHard()
		{
			foreach (string process in new string[] { "HD-Agent", "HD-ApkHandler", "HD-VmManager", "BstkSVC" })
			{
				Utils.KillProcessByName(process);
			}
		}

		public static bool IsDiskFull(Exception ex)
		{
			// ERROR_HANDLE_DISK_FULL and ERROR_DISK_FULL, as HRESULTs of the Win32 error.
			uint hresult = unchecked((uint)ex.HResult);
			return hresult == 0x80070027 || hresult == 0x80070070;
		}

		public static void MoveWithReplace(string srcFile, string dstFile)
		{
			if (File.Exists(dstFile))
			{
				File.Delete(dstFile);
			}
			File.Move(srcFile, dstFile);
		}

		/// <param name="csidl">a CSIDL value, which is the number of the same Environment.SpecialFolder</param>
		public static string GetFolderPath(int csidl)
		{
			return Environment.GetFolderPath((Environment.SpecialFolder)csidl);
		}

		/// <summary>
		/// Sizes the VM window at three quarters of the primary screen's working area, at 16:9, and
		/// the guest screen at the window's size.
		/// </summary>
		public static void GetScreenResolution(ref int windowWidth, ref int windowHeight, ref int guestWidth, ref int guestHeight)
		{
			Rectangle area = Screen.PrimaryScreen.WorkingArea;
			windowWidth = Math.Min(area.Width, area.Height * 16 / 9) * 3 / 4;
			windowHeight = windowWidth * 9 / 16;
			guestWidth = windowWidth;
			guestHeight = windowHeight;
		}

		/// <summary>
		/// Sets each VM's memory again from this machine's memory, the first VM getting the first-VM
		/// size.
		/// </summary>
		public static void UpdateMemory()
		{
			bool isFirstVm = true;
			foreach (string vm in RegistryManager.Instance.VmList)
			{
				RegistryManager.Instance.mVmKeys[vm].Memory = Utils.GetAndroidVMMemory(isFirstVm);
				isFirstVm = false;
			}
		}
	}
}
