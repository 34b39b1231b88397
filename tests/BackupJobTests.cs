/*
 * Tests the backup step by running CreateBackup directly. A full backup saves the product's
 * registry as a .reg file in the temp folder and copies the install and data folders, while
 * missing inputs give negative codes. A backup followed by deleting the product key and rerunning
 * the registry step restores the user data.
 */
using System.ComponentModel;
using System.IO;
using System.Threading;
using BrilaLix.renviNo.Common;
using BrilaLix.renviNo.Installer;
using Microsoft.Win32;
using Xunit;

public class BackupJobTests : InstallerTest
{
	int RunBackupJob(ManualResetEventSlim stageReported = null)
	{
		var worker = new BackgroundWorker { WorkerReportsProgress = true };
		// Sets the event on each progress report, and with no event passed the reports are
		// ignored.
		worker.ProgressChanged += (sender, e) => stageReported?.Set();
		return new CreateBackup(worker, Properties).CreateProductBackUp();
	}

	[Fact]
	public void BackupJob_SavesRegistryAndCopiesFolders()
	{
		// The registry step runs first so that the product key the backup exports exists.
		Assert.True(RunRegistryJob());
		Directory.CreateDirectory(Path.Combine(Properties.InstallDir, "Engine"));
		File.WriteAllText(Path.Combine(Properties.InstallDir, "Engine", "HD-Agent.exe"), "agent");
		Directory.CreateDirectory(Path.Combine(Properties.DataDir, "Android"));
		File.WriteAllText(Path.Combine(Properties.DataDir, "Android", "Data.vdi"), "data");
		var stageReported = new ManualResetEventSlim();

		Assert.Equal(0, RunBackupJob(stageReported));

		// BackgroundWorker may raise ProgressChanged on another thread after CreateProductBackUp
		// returns, so the test waits for it with a bound.
		Assert.True(stageReported.Wait(5000));
		string regFile = File.ReadAllText(Path.Combine(Path.GetTempPath(), "BrilaLixRegistryBackup.reg"));
		Assert.StartsWith("Windows Registry Editor Version 5.00", regFile);
		Assert.Contains(@"Software\BrilaLix\Guests\Android_1]", regFile, System.StringComparison.OrdinalIgnoreCase);
		// dword:00002719 is 10009 in hex, the BstAndroidPort the registry step gives Android_1.
		Assert.Contains("\"BstAndroidPort\"=dword:00002719", regFile);
		Assert.Contains("\"Version\"=\"" + Strings.Version + "\"", regFile);
		Assert.Equal("agent", File.ReadAllText(Path.Combine(Properties.BackupInstallDir, "Engine", "HD-Agent.exe")));
		Assert.Equal("data", File.ReadAllText(Path.Combine(Properties.BackupDataDir, "Android", "Data.vdi")));
	}

	[Fact]
	public void WithoutProductKey_Returns25AndCopiesNothing()
	{
		Assert.Equal(-25, RunBackupJob());

		Assert.False(Directory.Exists(Properties.BackupInstallDir));
		Assert.False(Directory.Exists(Properties.BackupDataDir));
	}

	[Fact]
	public void WithoutInstallFolder_Returns26AndLeavesDataFolder()
	{
		Assert.True(RunRegistryJob());
		// Directory.Delete without recursion throws if the folder is not empty, so this relies on
		// the registry step leaving InstallDir empty.
		Directory.Delete(Properties.InstallDir);

		Assert.Equal(-26, RunBackupJob());

		// The step stops before it copies the data folder.
		Assert.False(Directory.Exists(Properties.BackupDataDir));
	}

	[Fact]
	public void GuidUserInfoAndCodes_SurviveAReinstall()
	{
		Assert.True(RunRegistryJob());
		string guid = (string)Value("", "UserGuid");
		RegistryManager.Instance.mVmKeys["Android"].BootParameters = "ROOT=/dev/sda1 caCode=7 pcode=pp caSelector=cs GlTransport=3";
		RegistryManager.Instance.RegisteredEmail = "user@example.com";
		RegistryManager.Instance.Token = "secret";
		RegistryManager.Instance.IsPremium = true;
		Assert.Equal(0, RunBackupJob());
		// Removes the whole product key, so every value checked below must come back from the
		// backup.
		Registry.LocalMachine.DeleteSubKeyTree(RegistryManager.Instance.BaseKeyPath);

		Assert.True(RunRegistryJob());

		Assert.Equal(guid, Value("", "UserGuid"));
		Assert.False(Properties.IsNewGuid);
		Assert.Equal("user@example.com", Value("", "RegisteredEmail"));
		Assert.Equal("secret", Value("", "Token"));
		Assert.Equal(1, Value("", "IsPremium"));
		// The user info temp file is deleted once all of its lines are restored.
		Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), Strings.UserInfoBackupFileName)));
		// The cloud host is unreachable, so the codes saved by the backup are used.
		string boot = BootParameters("Android_1");
		// The codes were written only to the Android boot line before the backup, yet they
		// reappear in Android_1's line.
		Assert.Contains(" caCode=7 pcode=pp ", boot);
		Assert.Contains(" caSelector=cs ", boot);
	}
}
