using System;
using System.IO;
using BrilaLix.renviNo.Common;
using BrilaLix.renviNo.Installer;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Gives each test a folder of its own, with install, data and backup folders under it, and starts
/// it with none of the product's registry keys or temp files.
/// </summary>
public abstract class InstallerTest : IDisposable
{
	protected readonly string Root = Path.Combine(Path.GetTempPath(), "hd-installer-tests", Guid.NewGuid().ToString("N"));
	protected readonly InstallerProperties Properties;

	protected InstallerTest()
	{
		Clean();
		Properties = new InstallerProperties
		{
			InstallDir = Path.Combine(Root, "Install"),
			DataDir = Path.Combine(Root, "Data"),
			BackupInstallDir = Path.Combine(Root, "Backup", "Install"),
			BackupDataDir = Path.Combine(Root, "Backup", "Data"),
			DefaultDataDir = Path.Combine(Root, "Data"),
			VmList = new[] { "Android", "Android_1" },
			// Nothing listens on port 1, so the cloud host is unreachable unless a test serves it.
			CloudHost = "http://127.0.0.1:1",
		};
		Directory.CreateDirectory(Properties.InstallDir);
		Directory.CreateDirectory(Properties.DataDir);
	}

	public void Dispose()
	{
		Clean();
		Directory.Delete(Root, true);
	}

	static void Clean()
	{
		Registry.LocalMachine.DeleteSubKeyTree(RegistryManager.Instance.BaseKeyPath, false);
		Registry.CurrentUser.DeleteSubKeyTree(RegistryManager.Instance.BaseKeyPath, false);
		Registry.ClassesRoot.DeleteSubKeyTree(Strings.ApkHandlerBaseKeyName, false);
		File.Delete(Path.Combine(Path.GetTempPath(), Strings.UserInfoBackupFileName));
		File.Delete(Path.Combine(Path.GetTempPath(), BSData.CodesBackupFileName));
	}

	/// <summary>
	/// The registry job, as the program runs it.
	/// </summary>
	protected bool RunRegistryJob()
	{
		var registry = new CreateBrilalixRegistry(Properties);
		bool created = registry.CreateRegistry(Properties);
		registry.SetAutorunReg();
		registry.SetApkHandlerOpenWithRegistry();
		return created;
	}

	protected static object Value(string subKey, string name)
	{
		using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryManager.Instance.BaseKeyPath + subKey))
		{
			return key?.GetValue(name);
		}
	}

	protected static string BootParameters(string vm)
	{
		return (string)Value(@"\Guests\" + vm, "BootParameters");
	}

	/// <summary>
	/// Copies a folder of Data/ into place, with %DataDir% in its files replaced by the data folder.
	/// </summary>
	protected void Lay(string dataFolder, string destination)
	{
		string source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", dataFolder);
		foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
		{
			string target = Path.Combine(destination, file.Substring(source.Length + 1));
			Directory.CreateDirectory(Path.GetDirectoryName(target));
			File.WriteAllText(target, File.ReadAllText(file).Replace("%DataDir%", Properties.DataDir));
		}
	}
}
