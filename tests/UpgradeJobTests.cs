/*
 * Tests the two upgrade jobs, UpgradeWithSnapshot and UpgradeWithLatestBstkFileStructure, by
 * running each against a prepared backup and new-version data folder and then inspecting what ends
 * up on disk. The constructor builds the shared starting state for every test. The helpers read
 * the resulting VM files through the XML model, or read the logs left beside the engine
 * executables. Tests that change Properties.DataDir or other flags do so before calling
 * HandleUpgrade, because the job reads them during its run.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using BrilaLix.renviNo.Installer;
using BrilaLix.renviNo.InstallerUtils;
using Xunit;

/// <summary>
/// Each test lays a backup of the previous version and the new version's files by hand, as the
/// installer's payload would, after the registry job has run.
/// </summary>
public class UpgradeJobTests : InstallerTest
{
	/// <summary>
	/// xUnit builds a new instance for every test, so this setup runs once per test. Because
	/// File.Copy does not overwrite, each run needs a fresh InstallDir.
	/// </summary>
	public UpgradeJobTests()
	{
		// The registry job must succeed before anything is laid. Otherwise later failures would
		// come from a missing prerequisite rather than from the upgrade job.
		Assert.True(RunRegistryJob());
		Lay("NewVersion", Properties.DataDir);
		// The same executable is copied under both tool names. EngineLog later reads "<tool>.log"
		// beside each copy to see which commands the jobs issued.
		string engine = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BstkVMMgr.exe");
		File.Copy(engine, Path.Combine(Properties.InstallDir, "BstkVMMgr.exe"));
		File.Copy(engine, Path.Combine(Properties.InstallDir, "HD-VmManager.exe"));
	}

	/// <summary>
	/// Reads Properties.DataDir on every call, so tests that reassign DataDir change where it
	/// points. For example, DataFile("Android", "Data.vdi") gives DataDir\Android\Data.vdi.
	/// </summary>
	string DataFile(params string[] path)
	{
		return Path.Combine(new[] { Properties.DataDir }.Concat(path).ToArray());
	}

	/// <summary>
	/// The path may hold backslashes, as in @"Android\Android.bstk". Path.Combine keeps it as one
	/// segment. Both .bstk files and Manager\BstkGlobal.xml are read into the same VirtualBox
	/// model.
	/// </summary>
	VirtualBox Load(string path)
	{
		using (FileStream file = File.OpenRead(DataFile(path)))
		{
			// The using block closes the stream after deserialization, so the job's output file
			// stays unlocked for later reads.
			return (VirtualBox)new XmlSerializer(typeof(VirtualBox)).Deserialize(file);
		}
	}

	/// <summary>
	/// Lists only the top-level disks, in file order. Child disks sit under HardDisk1 and are
	/// checked separately.
	/// </summary>
	static string[] Locations(VirtualBox bstk)
	{
		return bstk.Machine.MediaRegistry.HardDisks.HardDisk.Select(disk => disk.Location).ToArray();
	}

	/// <summary>
	/// Ports come back as strings in attachment order, so the assertions also check ordering.
	/// </summary>
	static string[] Ports(StorageController controller)
	{
		return controller.AttachedDevice.Select(device => device.Port).ToArray();
	}

	string EngineLog(string tool)
	{
		return File.ReadAllText(Path.Combine(Properties.InstallDir, tool + ".log"));
	}

	/// <summary>
	/// Expected index 2 below is Data.vdi, per the location order asserted just before it.
	/// </summary>
	[Fact]
	public void UpgradeSnapshot_MovesUserDisksIntoTheNewVmFiles()
	{
		Lay("SnapshotBackup", Properties.BackupDataDir);

		Assert.True(new UpgradeWithSnapshot().HandleUpgrade(Properties));

		VirtualBox android = Load(@"Android\Android.bstk");
		Assert.Equal(new[] { "Root.vdi", "Prebundled.vdi", "Data.vdi", "SDCard.vdi" }, Locations(android));
		Assert.Equal("Snapshots/d1.vdi", android.Machine.MediaRegistry.HardDisks.HardDisk[2].HardDisk1.Single().Location);
		Assert.Empty(android.Machine.StorageControllers.StorageController[0].AttachedDevice);
		Assert.Equal(new[] { "1", "2" }, Ports(android.Machine.StorageControllers.StorageController[1]));
		Assert.Equal("{d1}", android.Machine.StorageControllers.StorageController[1].AttachedDevice[0].Image.Uuid);
		// An element that the model does not name survives the rewrites.
		Assert.Contains("<ExtraDataItem name=\"Unmodelled\" value=\"kept\" />", File.ReadAllText(DataFile(@"Android\Android.bstk")));
		Assert.Equal("old data child\n", File.ReadAllText(DataFile(@"Android\Snapshots\d1.vdi")));
		// The backup copy is gone, which shows Data.vdi was moved rather than copied.
		Assert.False(File.Exists(Path.Combine(Properties.BackupDataDir, @"Android\Data.vdi")));

		// Boot.iso is gone, the ports move down and an IDE controller comes first.
		VirtualBox instance = Load(@"Android_1\Android_1.bstk");
		Assert.Equal(new[] { "Data.vdi", "SDCard.vdi" }, Locations(instance));
		Assert.Null(instance.Machine.MediaRegistry.DVDImages);
		Assert.DoesNotContain(instance.Machine.Hardware.Boot.Order, order => order.Device == "DVD");
		Assert.Equal(new[] { "IDE", "SATA" }, instance.Machine.StorageControllers.StorageController.Select(c => c.Name));
		Assert.Equal(new[] { "1", "2" }, Ports(instance.Machine.StorageControllers.StorageController[1]));
		Assert.Equal("old data 1\n", File.ReadAllText(DataFile(@"Android_1\Data.vdi")));
		// The rewritten instance file is expected to leave a .orig copy beside it.
		Assert.True(File.Exists(DataFile(@"Android_1\Android_1.bstk.orig")));

		Assert.Contains("Android_1/Android_1.bstk", File.ReadAllText(DataFile(@"Manager\BstkGlobal.xml")));
		Assert.Contains("upgradeinstance", EngineLog("HD-VmManager"));
	}

	[Theory]
	[InlineData(false)]
	[InlineData(true)]
	public void UpgradeSnapshot_FromSparseFs_ConvertsImagesAndMakesManagerFile(bool twUpgrade)
	{
		// A Tw upgrade writes to the default data folder, not to the data folder of the settings.
		Properties.IsTwUpgrade = twUpgrade;
		if (twUpgrade)
		{
			Properties.DataDir = Path.Combine(Root, "Custom");
		}
		// Each sparsefs folder holds numbered parts. Converting it must join them in order: "Data
		// part 0," + " part 1".
		foreach (string image in new[] { "Data", "SDCard" })
		{
			string sparseFs = Path.Combine(Properties.BackupDataDir, "Android", image + ".sparsefs");
			Directory.CreateDirectory(sparseFs);
			File.WriteAllText(Path.Combine(sparseFs, "0"), image + " part 0,");
			File.WriteAllText(Path.Combine(sparseFs, "1"), " part 1");
		}

		Assert.True(new UpgradeWithSnapshot().HandleUpgrade(Properties));
		// This is reset after the run so that DataFile reads from the default data folder in both
		// cases, which is where a Tw upgrade writes.
		Properties.DataDir = Properties.DefaultDataDir;

		Assert.Equal("Data part 0, part 1", File.ReadAllText(DataFile(@"Android\Data.vdi")));
		Assert.Equal("SDCard part 0, part 1", File.ReadAllText(DataFile(@"Android\SDCard.vdi")));
		Assert.Contains("convertfromsparsefs", EngineLog("BstkVMMgr"));
		// Only Android is expected in the new manager file, since the backup here only gives
		// Android sparsefs images.
		Assert.Equal(new[] { "Android/Android.bstk" }, Load(@"Manager\BstkGlobal.xml").Global.MachineRegistry.MachineEntry.Select(e => e.Src));
	}

	[Fact]
	public void UpgradeSnapshot_FromTheOldStructure_MovesARootedChildDiskUnderEngine()
	{
		// The old structure kept the VMs in the folder above Engine, the new data folder.
		Properties.IsBgpUpgradeFromOldBs3Structure = true;
		// The constructor laid NewVersion into the earlier DataDir, so it is laid again under
		// Engine.
		Properties.DataDir = Path.Combine(Root, "Engine");
		Lay("NewVersion", Properties.DataDir);
		Lay("SnapshotBackup", Properties.BackupDataDir);
		string oldChild = Path.Combine(Root, "Android", "Snapshots", "d1.vdi");
		string backupBstk = Path.Combine(Properties.BackupDataDir, "Android", "Android.bstk");
		// The child disk's relative location is rewritten to an absolute path outside the backup
		// folder.
		File.WriteAllText(backupBstk, File.ReadAllText(backupBstk).Replace("Snapshots/d1.vdi", oldChild));
		// On this host a rooted old location is not mapped to the backup, so the child is laid where it points.
		Directory.CreateDirectory(Path.GetDirectoryName(oldChild));
		File.WriteAllText(oldChild, "old data child\n");

		Assert.True(new UpgradeWithSnapshot().HandleUpgrade(Properties));

		Assert.Equal("old data child\n", File.ReadAllText(DataFile("Android", "Snapshots", "d1.vdi")));
	}

	[Fact]
	public void UpgradeSnapshot_WithoutTheInstanceBstk_Fails()
	{
		Lay("SnapshotBackup", Properties.BackupDataDir);
		// In this backup the instance's file still has the older name Android.bstk. Removing it
		// must make the job report failure.
		File.Delete(Path.Combine(Properties.BackupDataDir, @"Android_1\Android.bstk"));

		Assert.False(new UpgradeWithSnapshot().HandleUpgrade(Properties));
	}

	[Fact]
	public void UpgradeBstk_WithoutSnapshots_CopiesVmFilesButBaseImages()
	{
		Lay("SnapshotBackup", Properties.BackupDataDir);
		Directory.Delete(Path.Combine(Properties.BackupDataDir, @"Android\Snapshots"), true);
		// The backup root is given different content. The later check that it still reads "new
		// root" shows base images are not copied.
		File.WriteAllText(Path.Combine(Properties.BackupDataDir, @"Android\Root.vdi"), "old root");

		Assert.True(new UpgradeWithLatestBstkFileStructure().HandleUpgrade(Properties));

		Assert.Equal("old data\n", File.ReadAllText(DataFile(@"Android\Data.vdi")));
		Assert.Equal("new root\n", File.ReadAllText(DataFile(@"Android\Root.vdi")));
		Assert.Equal("old data 1\n", File.ReadAllText(DataFile(@"Android_1\Data.vdi")));
		// The instance's Android.bstk takes the name the manager file gives it.
		Assert.Contains("Android_1/Android_1.bstk", File.ReadAllText(DataFile(@"Manager\BstkGlobal.xml")));
		Assert.True(File.Exists(DataFile(@"Android_1\Android_1.bstk")));
	}

	[Fact]
	public void UpgradeBstk_WithSnapshots_RewritesTheFactoryDiskTree()
	{
		Lay("FactoryDiskBackup", Properties.BackupDataDir);
		Properties.IsSDCardPresent = true;
		// The instance's file in the backup has the older name.
		File.Move(Path.Combine(Properties.BackupDataDir, @"Android_1\Android_1.bstk"), Path.Combine(Properties.BackupDataDir, @"Android_1\Android.bstk"));

		Assert.True(new UpgradeWithLatestBstkFileStructure().HandleUpgrade(Properties));

		// The data disk keeps its UUID {d0}. Its children are renamed to absolute paths in each
		// VM's own folder, Data_0 under Android and Data_1 under Android_1.
		HardDisk data = Load(@"Android\Android.bstk").Machine.MediaRegistry.HardDisks.HardDisk.Single(disk => disk.Location == "Data.vdi");
		Assert.Equal("{d0}", data.Uuid);
		Assert.Equal(new[] { DataFile("Android", "Data_0.vdi"), DataFile("Android_1", "Data_1.vdi") }, data.HardDisk1.Select(disk => disk.Location));
		// Two snapshots at the same depth take two names.
		Assert.Equal(new[] { DataFile("Android", "Data_0_1.vdi"), DataFile("Android", "Data_0_1_1.vdi") }, data.HardDisk1[0].HardDisk1.Select(disk => disk.Location));
		Assert.Equal("snapshot 3\n", File.ReadAllText(DataFile(@"Android\Data_0_1_1.vdi")));
		Assert.Equal("instance data\n", File.ReadAllText(DataFile(@"Android_1\Data_1.vdi")));
		// The engine log must show the instance's Data.vdi being reparented onto {d0}.
		Assert.Contains("internalcommands sethdparentuuid " + DataFile("Android_1", "Data.vdi") + " {d0}", EngineLog("BstkVMMgr"));
		Assert.False(Directory.Exists(DataFile(@"Android\Snapshots")));

		// The instance takes Android's DVD, data and SD card attachments and keeps no disks.
		VirtualBox instance = Load(@"Android_1\Android_1.bstk");
		Assert.Empty(instance.Machine.MediaRegistry.HardDisks.HardDisk);
		Assert.Equal("{f9}", instance.Machine.StorageControllers.StorageController[0].AttachedDevice.Single().Image.Uuid);

		VirtualBox template = Load(@"Android\Android.bstk.in");
		Assert.Contains("SDCard.vdi", Locations(template));
		// With IsSDCardPresent and a template lacking SDCard, the template ends with ports 0, 1,
		// 3, 2 in attachment order.
		Assert.Equal(new[] { "0", "1", "3", "2" }, Ports(template.Machine.StorageControllers.StorageController[1]));
	}

	[Fact]
	public void UpgradeBstk_TemplateThatHasTheSdCard_KeepsItsPorts()
	{
		Lay("FactoryDiskBackup", Properties.BackupDataDir);
		Properties.IsSDCardPresent = true;
		string template = DataFile(@"Android\Android.bstk.in");
		// Swapping the Prebundled entry for an SDCard entry gives the template the SD card
		// beforehand, so no further port is expected.
		File.WriteAllText(template, File.ReadAllText(template).Replace("{p9}\" location=\"Prebundled.vdi", "{s9}\" location=\"SDCard.vdi"));

		Assert.True(new UpgradeWithLatestBstkFileStructure().HandleUpgrade(Properties));

		Assert.Equal(new[] { "0", "1", "2" }, Ports(Load(@"Android\Android.bstk.in").Machine.StorageControllers.StorageController[1]));
	}

	[Fact]
	public void UpgradeBstk_WhenAFactoryDiskChildCannotBeRenamed_Fails()
	{
		Lay("FactoryDiskBackup", Properties.BackupDataDir);
		string bstk = Path.Combine(Properties.BackupDataDir, @"Android\Android.bstk");
		// The instance's data child is pointed at Snapshots/d4.vdi inside Android's backup folder,
		// and a file is laid there. The job must then return false.
		File.WriteAllText(bstk, File.ReadAllText(bstk).Replace(DataFile("Android_1", "Data.vdi"), "Snapshots/d4.vdi"));
		File.WriteAllText(Path.Combine(Properties.BackupDataDir, @"Android\Snapshots\d4.vdi"), "factory disk child\n");

		Assert.False(new UpgradeWithLatestBstkFileStructure().HandleUpgrade(Properties));
	}
}
