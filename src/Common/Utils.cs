namespace BrilaLix.renviNo.Common
{
	using System;
	using System.Diagnostics;
	using System.IO;
	using BrilaLix.renviNo.Common.HTTP;
	using CodeTitans.JSon;
	using Microsoft.VisualBasic.Devices;

	public static class Utils
	{
		/// <summary>
		/// Asks the cloud host for the codes and country of this machine's language, device category
		/// and dpi. On failure the codes saved from the previous installation are given, else empty
		/// strings; no out is ever null.
		/// </summary>
		public static void GetCodesAndCountryInfo(out string caCode, out string pCode, out string country, out string caSelector, out string noDroidG, string lang, string deviceCategory, string dpi)
		{
			caCode = pCode = country = caSelector = noDroidG = "";
			try
			{
				string url = string.Format("{0}/api/getcacodes?lang={1}&device_category={2}&dpi={3}", RegistryManager.Instance.Host,
					Uri.EscapeDataString(lang), Uri.EscapeDataString(deviceCategory), Uri.EscapeDataString(dpi));
				string resp = Client.Get(url, null, doCompress: false, readWriteTimeOut: 2000, userAgent: "Android");
				Logger.Info("codes response is {0}", resp);
				IJSonObject codes = new JSonReader().ReadAsJSonObject(resp);
				caCode = MemberOrEmpty(codes, "caCode");
				pCode = MemberOrEmpty(codes, "pcode");
				country = MemberOrEmpty(codes, "country");
				caSelector = MemberOrEmpty(codes, "caSelector");
				noDroidG = MemberOrEmpty(codes, "noChangesDroidG");
			}
			catch (Exception e)
			{
				Logger.Error("Could not get the codes from the cloud host, using the saved ones: {0}", e.Message);
				string backupFile = Path.Combine(Path.GetTempPath(), BSData.CodesBackupFileName);
				foreach (string line in File.Exists(backupFile) ? File.ReadAllLines(backupFile) : new string[0])
				{
					string[] pair = line.Split(' ');
					switch (pair[0])
					{
						case "caCode":
							caCode = pair[1];
							break;
						case "pcode":
							pCode = pair[1];
							break;
						case "caSelector":
							caSelector = pair[1];
							break;
					}
				}
			}
		}

		static string MemberOrEmpty(IJSonObject json, string name)
		{
			IJSonObject member = json[name];
			return member == null ? "" : member.StringValue;
		}

		/// <summary>
		/// The memory in MB of a VM: a quarter of the physical memory, at most 4096, for the first
		/// VM, and half of that for every other VM, never less than 1024.
		/// </summary>
		public static int GetAndroidVMMemory(bool isFirstVm)
		{
			ulong physicalMemoryMB = new ComputerInfo().TotalPhysicalMemory / (1024 * 1024);
			int memory = (int)Math.Min(physicalMemoryMB / 4, 4096);
			return Math.Max(isFirstVm ? memory : memory / 2, 1024);
		}

		/// <summary>
		/// Runs the program, waits for it and logs its output.
		/// </summary>
		/// <returns>the exit code, or -1 when the program could not be started.</returns>
		public static int RunCmd(string prog, string args, string workingDir)
		{
			Logger.Info("Running {0} {1}", prog, args);
			try
			{
				ProcessStartInfo startInfo = new ProcessStartInfo(prog, args);
				startInfo.UseShellExecute = false;
				startInfo.CreateNoWindow = true;
				startInfo.RedirectStandardOutput = true;
				startInfo.WorkingDirectory = workingDir ?? "";
				using (Process proc = Process.Start(startInfo))
				{
					string output = proc.StandardOutput.ReadToEnd();
					proc.WaitForExit();
					Logger.Info("{0} exited with {1}, output: {2}", prog, proc.ExitCode, output);
					return proc.ExitCode;
				}
			}
			catch (Exception e)
			{
				Logger.Error("Could not run {0}: {1}", prog, e.Message);
				return -1;
			}
		}

		public static void KillProcessByName(string name)
		{
			foreach (Process proc in Process.GetProcessesByName(name))
			{
				try
				{
					Logger.Info("Killing {0} ({1})", name, proc.Id);
					proc.Kill();
					proc.WaitForExit();
				}
				catch (Exception e)
				{
					Logger.Error("Could not kill {0}: {1}", name, e.Message);
				}
			}
		}

		/// <summary>
		/// Converts the data and SD card sparsefs images to vdi images with the engine's disk tool in
		/// the install folder.
		/// </summary>
		/// <returns>true only when both conversions succeed.</returns>
		public static bool UpgradeAndroidUserData(string dataSparseFs, string sdCardSparseFs, string dataVdi, string sdCardVdi, bool removeSparseFs)
		{
			string diskTool = Path.Combine(RegistryManager.Instance.InstallDir, "BstkVMMgr.exe");
			foreach (string[] image in new string[][] { new string[] { dataSparseFs, dataVdi }, new string[] { sdCardSparseFs, sdCardVdi } })
			{
				if (RunCmd(diskTool, string.Format("convertfromsparsefs \"{0}\" \"{1}\"", image[0], image[1]), null) != 0)
				{
					return false;
				}
				if (removeSparseFs)
				{
					Directory.Delete(image[0], true);
				}
			}
			return true;
		}
	}
}
