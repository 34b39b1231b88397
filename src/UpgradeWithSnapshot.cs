/*
 * Moves virtual machine disk images and their XML configuration from a backup data directory into
 * the new data directory during an upgrade. HandleUpgrade takes one of two paths. When the backup
 * Android folder holds both sparsefs folders, it converts them to VDI images and installs a
 * manager config from its template. Otherwise it rebuilds the manager file, rewrites each VM's
 * .bstk through XmlSerializer round trips, moves data and SDCard images with their child disks,
 * then runs the VM manager's upgrade command and final fixups. Each .bstk edit is written to both
 * .bstk and .bstk.orig, and later steps read those outputs, so the steps depend on the order
 * HandleUpgrade calls them in.
 */
using BrilaLix.renviNo.Common;
using BrilaLix.renviNo.InstallerUtils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace BrilaLix.renviNo.Installer
{
	/// <summary>
	/// HandleUpgrade drives one run. The other public methods are steps of that run and depend on
	/// its state and on files written by earlier steps.
	/// </summary>
	class UpgradeWithSnapshot
	{
		#region Variables

		/// <summary>
		/// Set at the start of HandleUpgrade. CreateVBoxManagerFile and HandleDataAndSDCardHardDisk
		/// read it, so reaching them before HandleUpgrade leaves it null.
		/// </summary>
		private InstallerProperties mInstallerProperties;

		#endregion Variables

		/// <summary>
		/// Handle upgrade
		/// </summary>
		/// <param name="installerProperties"></param>
		/// <returns></returns>
		internal bool HandleUpgrade(InstallerProperties installerProperties)
		{
			// Any failure inside ends in the catch and a false return, including explicit
			// exceptions thrown by helpers such as a failed sparsefs conversion or a missing
			// original .bstk. The sparsefs path also returns false when the manager config cannot
			// be installed.
			try
			{
				mInstallerProperties = installerProperties;
				// Images, the manager file and every new VM path go to DefaultDataDir on a Tw upgrade
				// and to DataDir otherwise.
				string newDataDir = installerProperties.IsTwUpgrade ? installerProperties.DefaultDataDir : installerProperties.DataDir;

				// This path needs both Data.sparsefs and SDCard.sparsefs folders under the backup
				// Android folder; with either missing, the VDI-based upgrade in the else branch
				// runs.
				if (IsUpgradeFromSparseFs(Path.Combine(installerProperties.BackupDataDir, "Android")))
				{
					ConvertSparseFsToVdiIfExists(
						installerProperties.BackupDataDir,
						newDataDir);
					// On this path no per-VM .bstk is touched. Only the manager config is
					// installed from its template, and success falls through to return true.
					BrilalixServices brilalixServices = new BrilalixServices(installerProperties);
					if (!brilalixServices.InstallVirtualBoxConfig(newDataDir))
					{
						Logger.Info("Could not copy bstkglobal.xml.in into bstkglobal.xml file while upgrading from ONLY LEGACY users");
						return false;
					}
				}
				else
				{
					// The manager file is prepared before the per-VM loops. CopyVBoxManagerFile
					// falls back to building one from the backup .bstk files when the backup has
					// none.
					CopyVBoxManagerFile(installerProperties.BackupDataDir, newDataDir);
					string[] vmFolders = RegistryManager.Instance.VmList;
					// First pass: each VM's new .bstk is rewritten, which also writes the
					// .bstk.orig that UpgradeData reads in the second pass. Non-Android VMs get
					// their .bstk copied from backup if missing and lose their Root and Prebundled
					// entries. Those whose backup has Boot.iso also lose the DVD, have their ports
					// shifted and get an IDE controller. The rest, and the Android VM, lose
					// fastboot.vdi instead.
					foreach (string vmName in vmFolders)
					{
						string backupAndroidDir = Path.Combine(installerProperties.BackupDataDir, vmName);
						string newVmDir = Path.Combine(newDataDir, vmName);
						if (!vmName.Equals("Android", StringComparison.OrdinalIgnoreCase))
						{
							UpgradeRootAndPrebundledVdi(backupAndroidDir, newVmDir, vmName);
							if (File.Exists(Path.Combine(backupAndroidDir, "Boot.iso")))
							{
								// The order matters: ChangeControllerPort edits controller 0,
								// which is the original single controller only until
								// ChangeStorageType inserts IDE at index 0. Example: of ports 0 to
								// 4, UpgradeRootAndPrebundledVdi already removed 1 and 4 and this
								// call removes 0, leaving 2 and 3, which become 1 and 2.
								RemoveBootIso(newVmDir, vmName);
								ChangeControllerPort(newVmDir, vmName);
								ChangeStorageType(newVmDir, vmName);
							}
							else
							{
								UpgradeFastbootVdi(newVmDir, vmName);
							}
						}
						else
						{
							UpgradeFastbootVdi(newVmDir, vmName);
						}
					}
					// Second pass, kept separate so every VM's .bstk.orig from the first pass
					// exists before data images are moved and their entries merged from the backup
					// configs.
					foreach (string vmName in vmFolders)
					{
						string backupAndroidDir = Path.Combine(installerProperties.BackupDataDir, vmName);
						string newVmDir = Path.Combine(newDataDir, vmName);
						UpgradeData(backupAndroidDir, newVmDir, vmName);
					}
					// Plain text substitution of the install and data directories in the manager
					// file under DefaultDataDir, which is where newDataDir points on this kind of
					// upgrade.
					if (installerProperties.IsTwUpgrade)
					{
						ReplaceInstallDataDir(installerProperties,
							Path.Combine(installerProperties.DefaultDataDir, "Manager\\BstkGlobal.xml"));
					}
					// Rewrites paths in the manager file under DataDir from the root without the
					// Engine folder to DataDir itself.
					if (installerProperties.IsBgpUpgradeFromOldBs3Structure)
					{
						CorrectAndroidBstkFileLocation(installerProperties,
							Path.Combine(installerProperties.DataDir, "Manager\\BstkGlobal.xml"));
					}

					// Runs on the Android VM after its per-VM steps and drops every device on
					// ports 0 and 3 of the controller it selects.
					RemoveRootPrebundledFromStorageController(
						Path.Combine(newDataDir, "Android"));

					// Runs only after all .bstk and manager files have been rewritten, and before
					// the final fastboot edit of Android.bstk.
					RunVmManagerUpgradeCommand();

					// Ends the BstkSVC process before Android.bstk is edited one last time.
					Utils.KillProcessByName("BstkSVC");
					string newVmName = "Android";
					string fastBootNewDir = Path.Combine(newDataDir, newVmName);
					// Last configuration edit: marks fastboot.vdi read-only in Android.bstk and
					// drops its DVD image registry.
					ChangingFastbootVdiType(fastBootNewDir, newVmName);

					InstallerUtils.InstallerUtils.UpdateMemory();

				}
			}
			catch (Exception ex)
			{
				Logger.Error("Got exception when handling upgrade ex:{0}", ex.ToString());

				// A disk-full cause is recorded in a static flag on InstallerUtils, which outlives
				// this call.
				if (InstallerUtils.InstallerUtils.IsDiskFull(ex))
				{
					InstallerUtils.InstallerUtils.sDiskFullFlag = true;
				}
				Logger.Info("copying brilalix users file if it exists in local app data to be debugged in full logs");
				// The users log is copied into local application data, named with the registry
				// version and overwriting any earlier copy. This runs in its own try, so a copy
				// failure is only logged and the result stays false.
				try
				{
					if (File.Exists(Path.Combine(RegistryManager.Instance.DataDir, "Logs\\BrilaLixUsers.log")))
					{
						File.Copy(Path.Combine(RegistryManager.Instance.DataDir, "Logs\\BrilaLixUsers.log"),
							Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), String.Format("BrilaLix\\BrilaLixUsers_{0}.log", RegistryManager.Instance.Version)), true);
					}
				}
				catch (Exception fileEx)
				{
					Logger.Error("Got exception while copying bsusers file... Err : " + fileEx.ToString());
				}

				return false;
			}
			return true;
		}

		#region FastBootVdi

		/// <summary>
		/// Removes only the first registry entry whose location is exactly fastboot.vdi, compared
		/// case-sensitively. Every device on port 0 of controller 0 is removed, but only when the
		/// machine has exactly two controllers; with any other count the devices stay. The result
		/// is written to both .bstk and .bstk.orig.
		/// </summary>
		private void UpgradeFastbootVdi(string newDir, string vmName)
		{
			// Removing fastboot.vdi entry from manager entry
			string vmNewBstkFile = Path.Combine(newDir, vmName + ".bstk");
			VirtualBox vBoxConfigNew = GetVirtualBoxSerialisedObejct(vmNewBstkFile);

			List<HardDisk> hardDiskList = vBoxConfigNew.Machine.MediaRegistry.HardDisks.HardDisk;
			int i;
			for (i = 0; i < hardDiskList.Count; i++)
			{
				if (hardDiskList[i].Location == "fastboot.vdi")
				{
					hardDiskList.RemoveAt(i);
					break;
				}
			}

			// Removing fastboot.vdi from attached device manager.
			// Condition for vm's with root partition will work and for vm's without attached devices klodge entry will work.
			List<StorageController> storageController = vBoxConfigNew.Machine.StorageControllers.StorageController;
			if (storageController.Count == 2)
			{
				List<AttachedDevice> attachedDevice = vBoxConfigNew.Machine.StorageControllers.StorageController[0].AttachedDevice;
				for (i = 0; i < attachedDevice.Count; i++)
				{
					if (attachedDevice[i].Port == "0")
					{
						attachedDevice.RemoveAt(i);
						// Steps back after a removal so the element that shifted into index i is
						// checked as well.
						i--;
					}
				}
			}

			// Writing bstk file with appending .orig for debugging
			string vmDstFile = Path.Combine(newDir, vmName + ".bstk");
			string vmNewOrigBstkFile = Path.Combine(newDir, vmName + ".bstk.orig");
			WriteStreamToFile(vmDstFile, vmNewOrigBstkFile, vBoxConfigNew);
		}

		/// <summary>
		/// Matches fastboot.vdi ignoring case and sets only the first match to Readonly. With no
		/// match the file is still rewritten, without its DVDImages element.
		/// </summary>
		private void ChangingFastbootVdiType(string newDir, string vmName)
		{
			// This makes sure of importing parameters accordingly, because importing parameter work in light like a <DVDImage></DVDImage> comes after <HARDDIsk></HARDDisk> 
			string vmNewBstkFile = Path.Combine(newDir, vmName + ".bstk");
			VirtualBox vBoxConfigNew = GetVirtualBoxSerialisedObejct(vmNewBstkFile);
			vBoxConfigNew.Machine.MediaRegistry.DVDImages = null;

			List<HardDisk> hardDiskList = vBoxConfigNew.Machine.MediaRegistry.HardDisks.HardDisk;
			for (int i = 0; i < hardDiskList.Count; i++)
			{
				if (hardDiskList[i].Location.Equals("fastboot.vdi", StringComparison.InvariantCultureIgnoreCase))
				{
					hardDiskList[i].Type = "Readonly";
					break;
				}
			}

			string vmDstFile = Path.Combine(newDir, vmName + ".bstk");
			string vmNewOrigBstkFile = Path.Combine(newDir, vmName + ".bstk.orig");
			WriteStreamToFile(vmDstFile, vmNewOrigBstkFile, vBoxConfigNew);
		}

		/// <summary>
		/// Acts only when the machine has exactly one controller. A controller named SCSI becomes a
		/// four-port AHCI SATA controller. In every single-controller case, a bootable two-port
		/// PIIX3 IDE controller is inserted at index 0, pushing the original to index 1.
		/// UpgradeData reads StorageController[1] of the new config and relies on this shift.
		/// Machines with any other count are rewritten unchanged.
		/// </summary>
		private void ChangeStorageType(string newDir, string vmName)
		{
			Logger.Info("Changing storage type from SCSI to SATA");
			string vmNewBstkFile = Path.Combine(newDir, vmName + ".bstk");
			VirtualBox vBoxConfigNew = GetVirtualBoxSerialisedObejct(vmNewBstkFile);

			List<StorageController> storageController = vBoxConfigNew.Machine.StorageControllers.StorageController;
			// It is going to be only for backup
			if (storageController.Count == 1)
			{
				if (storageController[0].Name == "SCSI")
				{
					storageController[0].Name = "SATA";
					storageController[0].Type = "AHCI";
					storageController[0].PortCount = "4";
					storageController[0].UseHostIOCache = "true";
					storageController[0].Bootable = "false";
					storageController[0].IDE0MasterEmulationPort = "0";
					storageController[0].IDE0SlaveEmulationPort = "1";
					storageController[0].IDE1MasterEmulationPort = "2";
					storageController[0].IDE1SlaveEmulationPort = "3";
				}
				StorageController storageControllerIDE = new StorageController();
				storageControllerIDE.Name = "IDE";
				storageControllerIDE.Type = "PIIX3";
				storageControllerIDE.PortCount = "2";
				storageControllerIDE.UseHostIOCache = "true";
				storageControllerIDE.Bootable = "true";
				storageController.Insert(0, storageControllerIDE);
			}

			string vmDstFile = Path.Combine(newDir, vmName + ".bstk");
			string vmNewOrigBstkFile = Path.Combine(newDir, vmName + ".bstk.orig");
			WriteStreamToFile(vmDstFile, vmNewOrigBstkFile, vBoxConfigNew);
		}

		/// <summary>
		/// Decrements every non-zero port on controller 0 by one, so "4" becomes "3"; entries on
		/// "0" are left alone. A port value that is not an integer makes int.Parse throw.
		/// HandleUpgrade calls this right after RemoveBootIso has removed a port 0 entry.
		/// </summary>
		private void ChangeControllerPort(string androidDirNew, string vmName)
		{
			Logger.Info("Changing storage controller ports from 1-4 to 0-3");
			string vmNewBstkFile = Path.Combine(androidDirNew, vmName + ".bstk");
			VirtualBox vBoxConfigNew = GetVirtualBoxSerialisedObejct(vmNewBstkFile);
			vBoxConfigNew.Machine.MediaRegistry.DVDImages = null;

			List<AttachedDevice> attachedDevice = vBoxConfigNew.Machine.StorageControllers.StorageController[0].AttachedDevice;
			for (int i = 0; i < attachedDevice.Count; i++)
			{
				if (attachedDevice[i].Port != "0")
				{
					attachedDevice[i].Port = (int.Parse(attachedDevice[i].Port) - 1).ToString();
				}
			}

			string vmDstFile = Path.Combine(androidDirNew, vmName + ".bstk");
			string vmNewOrigBstkFile = Path.Combine(androidDirNew, vmName + ".bstk.orig");
			WriteStreamToFile(vmDstFile, vmNewOrigBstkFile, vBoxConfigNew);
		}

		/// <summary>
		/// Plain text replacement over the whole file. Example: with DataDir C:\X\Engine the old
		/// root is C:\X, so C:\X\Android and C:/X/Android become C:\X\Engine\Android and
		/// C:/X/Engine/Android. Replace removes every occurrence of Engine from DataDir, not just
		/// the last folder. The file is rewritten in UTF-16; a missing file is only logged.
		/// </summary>
		private void CorrectAndroidBstkFileLocation(InstallerProperties installerProperties, String fileLocation)
		{

			Logger.Info("CorrectAndroidBstkFileLocation start for {0}", fileLocation);
			if (File.Exists(fileLocation))
			{
				string xmlFileText = File.ReadAllText(fileLocation);
				string modifiedFile = installerProperties.DataDir.Replace("Engine", "").TrimEnd('\\');
				xmlFileText = xmlFileText.Replace(modifiedFile, installerProperties.DataDir);
				string updatedModifiedFile = modifiedFile.Replace('\\', '/');
				string dataDir = installerProperties.DataDir.Replace('\\', '/');
				xmlFileText = xmlFileText.Replace(updatedModifiedFile, dataDir);
				File.WriteAllText(fileLocation, xmlFileText, Encoding.Unicode);
			}
			else
				Logger.Info("File name does not exists {0}", fileLocation);
		}

		/// <summary>
		/// Replaces InstallDir with DefaultInstallDir first, then DataDir with DefaultDataDir, as
		/// case-sensitive text anywhere in the file. A missing file is logged and skipped.
		/// </summary>
		private void ReplaceInstallDataDir(InstallerProperties installerProperties, String filenameWithPath)
		{
			if (File.Exists(filenameWithPath))
			{
				string xmlFileText = File.ReadAllText(filenameWithPath);
				xmlFileText = xmlFileText.Replace(installerProperties.InstallDir, installerProperties.DefaultInstallDir)
					.Replace(installerProperties.DataDir, installerProperties.DefaultDataDir);
				File.WriteAllText(filenameWithPath, xmlFileText, Encoding.Unicode);
			}
			else
				Logger.Info("File name does not exists {0}", filenameWithPath);
		}
		#endregion FastBootVdi

		#region General Helpers

		/// <summary>
		/// True only when both sparsefs folders exist; either one alone counts as no sparsefs
		/// upgrade.
		/// </summary>
		private bool IsUpgradeFromSparseFs(string backupAndroidDir)
		{
			string dataSparseFsDir = Path.Combine(backupAndroidDir, "Data.sparsefs");
			string sdcardSparseFsDir = Path.Combine(backupAndroidDir, "SDCard.sparsefs");

			if (Directory.Exists(dataSparseFsDir) && Directory.Exists(sdcardSparseFsDir))
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Converts the backup Android VM's Data and SDCard sparsefs folders into Data.vdi and
		/// SDCard.vdi in the new Android folder. A false result becomes an exception, so
		/// HandleUpgrade's catch reports failure.
		/// </summary>
		private void ConvertSparseFsToVdiIfExists(string backupDataDir, string newDataDir)
		{
			string backupVmDir = Path.Combine(backupDataDir, "Android");
			string newVmDir = Path.Combine(newDataDir, "Android");
			Logger.Info("the vmdir is {0} and newvmDir is {1}", backupVmDir, newVmDir);
			string newDataVdi = Path.Combine(newVmDir, "Data.vdi");
			string newSdCardVdi = Path.Combine(newVmDir, "SDCard.vdi");

			string dataSparseFs = Path.Combine(backupVmDir, "Data.sparsefs");
			string sdcardSparseFs = Path.Combine(backupVmDir, "SDCard.sparsefs");

			bool success = Utils.UpgradeAndroidUserData(dataSparseFs, sdcardSparseFs, newDataVdi, newSdCardVdi, false);
			if (!success)
			{
				Logger.Error("Error in converting sparsefs to vdi");
				throw new Exception("could not convert sparsefs to vdi");
			}
		}


		/// <summary>
		/// When the backup has BstkGlobal.xml, it is copied over any new one. Each non-Android VM's
		/// path is then rewritten from name\Android.bstk to name\name.bstk, so Vm2\Android.bstk
		/// becomes Vm2\Vm2.bstk, matching the file name UpgradeRootAndPrebundledVdi writes. The
		/// replacement is plain text, and the file is rewritten in UTF-16.
		/// </summary>
		private void CopyVBoxManagerFile(string backupDataDir, string dataDir)
		{
			Logger.Info("In CopyVBoxManagerFile");
			String vmManagerfile = Path.Combine(dataDir, @"Manager\BstkGlobal.xml");
			String vmManagerBackupFile = Path.Combine(backupDataDir, @"Manager\BstkGlobal.xml");

			if (!File.Exists(vmManagerBackupFile))
			{
				CreateVBoxManagerFile(backupDataDir, dataDir);
				return;
			}

			Logger.Info("Copying BstkGlobal.xml file from {0} to {1}", vmManagerBackupFile, vmManagerfile);
			File.Copy(vmManagerBackupFile, vmManagerfile, true);

			string fileData = File.ReadAllText(vmManagerfile);
			foreach (string vmName in RegistryManager.Instance.VmList)
			{
				if (!vmName.Equals("Android", StringComparison.OrdinalIgnoreCase))
				{
					string oldVmName = Path.Combine(vmName, "Android.bstk");
					string newVmName = Path.Combine(vmName, vmName + ".bstk");
					fileData = fileData.Replace(oldVmName, newVmName);
				}
			}
			using (StreamWriter outputFile = new StreamWriter(vmManagerfile, false, Encoding.Unicode))
			{
				outputFile.Write(fileData);
				outputFile.Flush();
			}
		}

		/// <summary>
		/// Installs the template manager file into dataDir, then adds one MachineEntry per
		/// non-Android VM. The Uuid comes from that VM's backup name.bstk, or Android.bstk if that
		/// is missing, and Src points at dataDir\name\name.bstk. No entry is added for the Android
		/// VM here, and a failed install throws.
		/// </summary>
		private void CreateVBoxManagerFile(string backupDataDir, string dataDir)
		{
			Logger.Info("In CreateVBoxManagerFile");

			String newvmManagerfile = Path.Combine(dataDir, @"Manager\BstkGlobal.xml");
			BrilalixServices brilalixServices = new BrilalixServices(mInstallerProperties);
			if (!brilalixServices.InstallVirtualBoxConfig(dataDir))
			{
				throw new Exception("Could not copy bstkglobal.xml.in into bstkglobal.xml file while upgrading...bstkglobal path : " + newvmManagerfile);
			}

			VirtualBox vmManagerXmlConfig = GetVBoxManagerSerializedObject(newvmManagerfile);
			List<MachineEntry> manifestFileEntry = vmManagerXmlConfig.Global.MachineRegistry.MachineEntry;

			foreach (string vmName in RegistryManager.Instance.VmList)
			{
				Logger.Info("Making vm entry in Manager file for vm name : " + vmName);
				if (!vmName.Equals("Android", StringComparison.InvariantCultureIgnoreCase))
				{
					string vmNewName = Path.Combine(vmName, vmName + ".bstk");
					string vmOldName = Path.Combine(vmName, "Android.bstk");
					string manifestBstkFile =
						Path.Combine(backupDataDir, vmNewName);

					if (!File.Exists(manifestBstkFile))
					{
						manifestBstkFile = Path.Combine(backupDataDir, vmOldName);
					}
					Logger.Info("Old bstk file path : " + manifestBstkFile);
					// If neither backup file exists, File.OpenRead inside the helper throws and
					// the upgrade fails.
					VirtualBox bstkFile = GetVirtualBoxSerialisedObejct(manifestBstkFile);

					MachineEntry manifestFileEntryObj = new MachineEntry();
					manifestFileEntryObj.Uuid = bstkFile.Machine.Uuid;
					manifestFileEntryObj.Src = Path.Combine(dataDir, vmNewName);
					manifestFileEntry.Add(manifestFileEntryObj);
				}
			}
			WriteToVMManagerFile(newvmManagerfile, vmManagerXmlConfig);
		}

		/// <summary>
		/// With one controller it edits controller 0, and with any other count controller 1. It
		/// removes every device on port 0 or 3, then writes Android.bstk and Android.bstk.orig.
		/// </summary>
		private void RemoveRootPrebundledFromStorageController(string defaultAndroidDirNew)
		{
			string androidBstkNew = Path.Combine(defaultAndroidDirNew, "Android.bstk");
			VirtualBox bstk = GetVirtualBoxSerialisedObejct(androidBstkNew);

			List<StorageController> storageController = bstk.Machine.StorageControllers.StorageController;
			List<AttachedDevice> attachedDevice = null;
			if (storageController.Count == 1)
			{
				attachedDevice = storageController[0].AttachedDevice;
			}
			else
			{
				attachedDevice = storageController[1].AttachedDevice;
			}

			int i;
			for (i = 0; i < attachedDevice.Count; i++)
			{
				if (attachedDevice[i].Port == "0" || attachedDevice[i].Port == "3")
				{
					attachedDevice.RemoveAt(i);
					i--;
				}
			}

			string vmDstFile = Path.Combine(defaultAndroidDirNew, "Android.bstk");
			string vmNewOrigBstkFile = Path.Combine(defaultAndroidDirNew, "Android.bstk.orig");
			WriteStreamToFile(vmDstFile, vmNewOrigBstkFile, bstk);
		}

		/// <summary>
		/// Starts HD-VmManager.exe from the registry install directory with the argument
		/// upgradeinstance; its outcome is not checked here.
		/// </summary>
		public void RunVmManagerUpgradeCommand()
		{
			String vmManagerPath = Path.Combine(RegistryManager.Instance.InstallDir, "HD-VmManager.exe");

			Utils.RunCmd(vmManagerPath, "upgradeinstance", null);
		}

		#endregion General Helpers

		#region Serialization/DeSerialization

		/// <summary>
		/// File.ReadAllText picks the encoding from a byte order mark and otherwise reads UTF-8;
		/// the same text is then rewritten as UTF-16 with a byte order mark. XmlSerializer output
		/// produced through a StringWriter declares utf-16, so this keeps the file bytes consistent
		/// with such a declaration.
		/// </summary>
		private void SaveFileInUnicode(string filePath)
		{

			string xmlFileText = File.ReadAllText(filePath);

			using (StreamWriter vboxMachineFile = new StreamWriter(filePath, false, Encoding.Unicode))
			{
				vboxMachineFile.Write(xmlFileText);
				vboxMachineFile.Flush();
				vboxMachineFile.Close();
			}
		}

		/// <summary>
		/// Normalizes the file to UTF-16 first. If that fails, the error is only logged and
		/// deserialization is still attempted on the file as it is. Exceptions from opening or
		/// deserializing reach the caller.
		/// </summary>
		public VirtualBox GetVirtualBoxSerialisedObejct(string filePath)
		{
			try
			{
				SaveFileInUnicode(filePath);
			}
			catch (Exception ex)
			{
				Logger.Error("Failed to save file in unicode encoding... Err : " + ex.ToString());
			}
			FileStream vsFile = File.OpenRead(filePath);
			XmlSerializer xmlFormat = new XmlSerializer(typeof(VirtualBox));
			VirtualBox vBoxConfig = (VirtualBox)xmlFormat.Deserialize(vsFile);
			vsFile.Close();
			return vBoxConfig;
		}

		/// <summary>
		/// Same steps as GetVirtualBoxSerialisedObejct, used for the manager file; both read into
		/// the same VirtualBox type.
		/// </summary>
		public VirtualBox GetVBoxManagerSerializedObject(string filePath)
		{
			try
			{
				SaveFileInUnicode(filePath);
			}
			catch (Exception ex)
			{
				Logger.Error("Failed to save file in unicode encoding... Err : " + ex.ToString());
			}
			FileStream vsFile = File.OpenRead(filePath);
			XmlSerializer xmlFormat = new XmlSerializer(typeof(VirtualBox));
			VirtualBox vmManagerXmlConfig = (VirtualBox)xmlFormat.Deserialize(vsFile);
			vsFile.Close();
			return vmManagerXmlConfig;
		}

		/// <summary>
		/// Drops the DVD image registry and removes the first device on port 0 of controller 0. It
		/// then changes every DVD boot order entry to HardDisk, deletes Boot.iso from the new VM
		/// folder if present, and writes .bstk and .bstk.orig.
		/// </summary>
		public void RemoveBootIso(string androidDirNew, string vmName)
		{
			Logger.Info("Removing Boot iso from program data and its entries in Android.bstk");
			string androidBstkNew = Path.Combine(androidDirNew, vmName + ".bstk");
			VirtualBox vBoxConfigNew = GetVirtualBoxSerialisedObejct(androidBstkNew);
			vBoxConfigNew.Machine.MediaRegistry.DVDImages = null;

			// Removing entry of bootiso from storage controller
			List<AttachedDevice> attachedDevice = vBoxConfigNew.Machine.StorageControllers.StorageController[0].AttachedDevice;
			int i;
			for (i = 0; i < attachedDevice.Count; i++)
			{
				if (attachedDevice[i].Port == "0")
				{
					attachedDevice.RemoveAt(i);
					break;
				}
			}

			// Removing entry of dvd from prebundled partition
			List<Order> order = vBoxConfigNew.Machine.Hardware.Boot.Order;
			for (i = 0; i < order.Count; i++)
			{
				if (order[i].Device == "DVD")
				{
					order[i].Device = "HardDisk";
				}
			}

			if (File.Exists(Path.Combine(androidDirNew, "Boot.iso")))
			{
				File.Delete(Path.Combine(androidDirNew, "Boot.iso"));
			}

			string vmDstFile = Path.Combine(androidDirNew, vmName + ".bstk");
			string vmNewOrigBstkFile = Path.Combine(androidDirNew, vmName + ".bstk.orig");
			WriteStreamToFile(vmDstFile, vmNewOrigBstkFile, vBoxConfigNew);
		}

		/// <summary>
		/// For a non-Android VM the new folder is created if needed. When the new .bstk is missing,
		/// it is copied from the backup, preferring name.bstk over Android.bstk, and with neither
		/// present this throws. An existing new .bstk is kept and edited in place. For Android
		/// nothing is copied, so the new .bstk must already exist.
		/// </summary>
		public void UpgradeRootAndPrebundledVdi(string dataDirOld, string dataDirNew, string vmName)
		{
			Logger.Info("In Upgrade Root And Prebundled Vdi");
			string vmNewBstkFile = Path.Combine(dataDirNew, vmName + ".bstk");
			Logger.Info("New bstk file path for vmname : " + vmName + " is : " + vmNewBstkFile);

			if (!String.Equals(vmName, "Android", StringComparison.OrdinalIgnoreCase))
			{
				if (!Directory.Exists(dataDirNew))
				{
					Directory.CreateDirectory(dataDirNew);
				}

				if (!File.Exists(vmNewBstkFile))
				{
					string oldAndroidBstkFile = Path.Combine(dataDirOld, "Android.bstk");
					string oldVmBstkFile = Path.Combine(dataDirOld, vmName + ".bstk");
					if (File.Exists(oldVmBstkFile))
					{
						Logger.Info($"Copying {oldVmBstkFile} to {vmNewBstkFile}");
						File.Copy(oldVmBstkFile, vmNewBstkFile);
					}
					else if (File.Exists(oldAndroidBstkFile))
					{
						Logger.Info($"Copying {oldAndroidBstkFile} to {vmNewBstkFile}");
						File.Copy(oldAndroidBstkFile, vmNewBstkFile);
					}
					else
					{
						throw new Exception("original bstk file not exist " + oldVmBstkFile + " or " + oldAndroidBstkFile);
					}
				}
			}

			VirtualBox vBoxConfigNew = GetVirtualBoxSerialisedObejct(vmNewBstkFile);

			// removing prebundle and root entry
			List<HardDisk> hardDiskList = vBoxConfigNew.Machine.MediaRegistry.HardDisks.HardDisk;
			int i;
			for (i = 0; i < hardDiskList.Count; i++)
			{
				// Removes every Root.vdi and Prebundled.vdi entry; the i-- keeps adjacent matches
				// from being skipped.
				if (hardDiskList[i].Location == "Root.vdi" || hardDiskList[i].Location == "Prebundled.vdi")
				{
					hardDiskList.RemoveAt(i);
					i--;
				}
			}

			// removing root from storage controller
			List<StorageController> storageController = vBoxConfigNew.Machine.StorageControllers.StorageController;
			// With a single controller, devices on ports 1 and 4 are removed; with two, devices on
			// ports 0 and 3 of the second controller. Any other count leaves attached devices
			// unchanged.
			if (storageController.Count == 1)
			{
				List<AttachedDevice> attachedDevice = vBoxConfigNew.Machine.StorageControllers.StorageController[0].AttachedDevice;
				for (i = 0; i < attachedDevice.Count; i++)
				{
					if (attachedDevice[i].Port == "1" || attachedDevice[i].Port == "4")
					{
						attachedDevice.RemoveAt(i);
						i--;
					}
				}
			}
			else if (storageController.Count == 2)
			{
				List<AttachedDevice> attachedDevice = vBoxConfigNew.Machine.StorageControllers.StorageController[1].AttachedDevice;
				for (i = 0; i < attachedDevice.Count; i++)
				{
					if (attachedDevice[i].Port == "0" || attachedDevice[i].Port == "3")
					{
						attachedDevice.RemoveAt(i);
						i--;
					}
				}
			}

			// Writing bstk file with appending .orig for debugging
			string vmDstFile = Path.Combine(dataDirNew, vmName + ".bstk");
			string vmNewOrigBstkFile = Path.Combine(dataDirNew, vmName + ".bstk.orig");
			WriteStreamToFile(vmDstFile, vmNewOrigBstkFile, vBoxConfigNew);
		}

		/// <summary>
		/// Loads the new config from .bstk.orig, which HandleUpgrade's first pass must already have
		/// written. The old config comes from the backup's name.bstk, or Android.bstk if that is
		/// missing. Old Data and SDCard disks, with their child disks, replace those in the new
		/// registry and their files are moved across. Images on matching data ports are then
		/// carried over, and the result goes to .bstk and .bstk.orig.
		/// </summary>
		public void UpgradeData(string androidDirOld, string androidDirNew, string vmName)
		{
			Logger.Info("In Upgrade Data");
			string vmNewBstkFile = Path.Combine(androidDirNew, vmName + ".bstk.orig");
			Logger.Info("New bstk file path : " + vmNewBstkFile);
			VirtualBox vBoxConfigNew = GetVirtualBoxSerialisedObejct(vmNewBstkFile);

			string vmOldBstkFile = Path.Combine(androidDirOld, vmName + ".bstk");
			if (!File.Exists(vmOldBstkFile))
			{
				vmOldBstkFile = Path.Combine(androidDirOld, "Android.bstk");
			}

			Logger.Info("Old bstk file path : " + vmOldBstkFile);
			VirtualBox vBoxConfigOld = GetVirtualBoxSerialisedObejct(vmOldBstkFile);

			List<HardDisk> hardDiskList = vBoxConfigNew.Machine.MediaRegistry.HardDisks.HardDisk;
			int i;
			for (i = 0; i < hardDiskList.Count; i++)
			{
				if (hardDiskList[i].Location == "Data.vdi" || hardDiskList[i].Location == "SDCard.vdi")
				{
					hardDiskList.RemoveAt(i);
					i--;
				}
			}

			// Handling for data other than Data.vdi and SDCard.vdi
			foreach (HardDisk parentHardDisk in vBoxConfigOld.Machine.MediaRegistry.HardDisks.HardDisk)
			{
				if (IsSDCardOrDataHardDisk(parentHardDisk.Location))
				{
					List<HardDisk> parentHardDiskList = parentHardDisk.HardDisk1;
					HandleDataAndSDCardHardDisk(parentHardDiskList, androidDirOld, androidDirNew, vmName);

					string oldVdiFileLocation = Path.Combine(androidDirOld, parentHardDisk.Location);
					string newVdiFileLocation = Path.Combine(androidDirNew, parentHardDisk.Location);
					string modifiedDir = Path.GetDirectoryName(newVdiFileLocation);

					if (!Directory.Exists(modifiedDir))
					{
						Directory.CreateDirectory(modifiedDir);
					}

					Logger.Info("Moving file from " + oldVdiFileLocation + " to " + newVdiFileLocation);
					InstallerUtils.InstallerUtils.MoveWithReplace(oldVdiFileLocation, newVdiFileLocation);

					hardDiskList.Add(parentHardDisk);
				}
			}

			// Make a sata controller, Move device information from ide controller to new new sata
			List<StorageController> storageController = vBoxConfigOld.Machine.StorageControllers.StorageController;
			// Old single-controller layout: old ports 2 and 3 map to ports 1 and 2 on the new
			// second controller, so old port 3's Image goes to the new device on port 2. This
			// matches the shift done by ChangeControllerPort. Only Image is copied; the new
			// entry's other fields stay.
			if (storageController.Count == 1)
			{
				foreach (AttachedDevice attachedDevice in vBoxConfigOld.Machine.StorageControllers.StorageController[0].AttachedDevice)
				{
					if (attachedDevice.Port == "2" || attachedDevice.Port == "3")
					{
						List<AttachedDevice> attachedDeviceNew = vBoxConfigNew.Machine.StorageControllers.StorageController[1].AttachedDevice;
						for (i = 0; i < attachedDeviceNew.Count; i++)
						{
							if (attachedDeviceNew[i].Port == (int.Parse(attachedDevice.Port) - 1).ToString())
							{
								attachedDeviceNew[i].Image = attachedDevice.Image;
							}
						}
					}
				}
			}

			// No changes in storage controller count is 2 as SATA will works same as above.
			if (storageController.Count == 2)
			{
				// Old two-controller layout: a device on port 1 or 2 of the old second controller
				// replaces the whole new device entry on the same port.
				foreach (AttachedDevice attachedDeviceOld in vBoxConfigOld.Machine.StorageControllers.StorageController[1].AttachedDevice)
				{
					if (attachedDeviceOld.Port == "1" || attachedDeviceOld.Port == "2")
					{
						List<AttachedDevice> attachedDeviceNew = vBoxConfigNew.Machine.StorageControllers.StorageController[1].AttachedDevice;

						for (i = 0; i < attachedDeviceNew.Count; i++)
						{
							if (attachedDeviceNew[i].Port == attachedDeviceOld.Port)
							{
								attachedDeviceNew[i] = attachedDeviceOld;
							}
						}
					}
				}
			}

			// Writing bstk file with appending .orig for debugging
			string vmDstFile = Path.Combine(androidDirNew, vmName + ".bstk");
			string vmNewOrigBstkFile = Path.Combine(androidDirNew, vmName + ".bstk.orig");
			WriteStreamToFile(vmDstFile, vmNewOrigBstkFile, vBoxConfigNew);
		}

		/// <summary>
		/// Walks the child disk tree depth-first, so descendants are moved before each child's own
		/// file. Relative locations are resolved against the old and new VM folders. For rooted
		/// locations, the old file path swaps the new data root for the old one, and under
		/// IsBgpUpgradeFromOldBs3Structure the new path is moved under DataDir. Needs
		/// mInstallerProperties set by HandleUpgrade.
		/// </summary>
		private void HandleDataAndSDCardHardDisk(List<HardDisk> hardDiskList, string androidDirOld, string androidDirNew, string vmName)
		{
			Logger.Info("In handle data and sdcard");
			foreach (HardDisk childHardDisk in hardDiskList)
			{
				List<HardDisk> childHardDiskList = childHardDisk.HardDisk1;
				if (childHardDiskList.Count > 0)
				{
					HandleDataAndSDCardHardDisk(childHardDiskList, androidDirOld, androidDirNew, vmName);
				}
				string oldVdiFileLocation;
				string newVdiFileLocation;
				if (Path.IsPathRooted(childHardDisk.Location))
				{
					// Removing vmName and the trailing backslash yields the data roots; every
					// occurrence of vmName in the path is removed. Example with Bgp: old
					// B:\Bak\Android gives B:\Bak, and new C:\D\Engine\Android gives C:\D\Engine,
					// then C:\D. Location C:/D/Android/S/x.vdi then gives old
					// B:\Bak\Android\S\x.vdi and new C:/D/Engine/Android/S/x.vdi.
					string modifiedAndroidDirOld = androidDirOld.Replace(vmName, "").TrimEnd('\\');
					string modifiedAndroidDirNew = androidDirNew.Replace(vmName, "").TrimEnd('\\');

					if (mInstallerProperties.IsBgpUpgradeFromOldBs3Structure)
					{
						modifiedAndroidDirNew = modifiedAndroidDirNew.Replace("Engine", "").TrimEnd('\\');
					}

					var oldLocation = childHardDisk.Location;
					oldVdiFileLocation = oldLocation.Replace("/", "\\");
					oldVdiFileLocation = oldVdiFileLocation.Replace(modifiedAndroidDirNew, modifiedAndroidDirOld);

					newVdiFileLocation = childHardDisk.Location;
					if (mInstallerProperties.IsBgpUpgradeFromOldBs3Structure)
					{
						string modifiedFile = mInstallerProperties.DataDir.Replace("Engine", "").Replace('\\', '/').TrimEnd('/');
						string dataDir = mInstallerProperties.DataDir.Replace('\\', '/');
						newVdiFileLocation = newVdiFileLocation.Replace(modifiedFile, dataDir);
					}
				}
				else
				{
					oldVdiFileLocation = Path.Combine(androidDirOld, childHardDisk.Location);
					newVdiFileLocation = Path.Combine(androidDirNew, childHardDisk.Location);
				}
				string modifiedDir = Path.GetDirectoryName(newVdiFileLocation);

				if (!Directory.Exists(modifiedDir))
				{
					Directory.CreateDirectory(modifiedDir);
				}
				Logger.Info("Moving file from " + oldVdiFileLocation + " to " + newVdiFileLocation);
				InstallerUtils.InstallerUtils.MoveWithReplace(oldVdiFileLocation, newVdiFileLocation);
			}
		}
		/// <summary>
		/// Case-sensitive prefix and suffix test: Data.vdi and SDCard_2.vdi match, data.vdi does
		/// not. A null location throws.
		/// </summary>
		public bool IsSDCardOrDataHardDisk(string location)
		{
			if ((location.StartsWith("Data") && location.EndsWith(".vdi")) ||
				(location.StartsWith("SDCard") && location.EndsWith(".vdi")))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Serializes once and writes the identical text to both paths, deleting each file first.
		/// The text is written in UTF-16 to agree with the utf-16 declaration XmlSerializer emits
		/// through a StringWriter. Later steps may read either file, as UpgradeData does with
		/// .bstk.orig.
		/// </summary>
		public void WriteStreamToFile(string newAndroidBstkFile, string newAndroidBstkOrigFile, VirtualBox vBoxConfigNew)
		{
			StringWriter textWriter = new StringWriter();
			XmlSerializer xmlFormat = new XmlSerializer(vBoxConfigNew.GetType());
			xmlFormat.Serialize(textWriter, vBoxConfigNew);

			if (File.Exists(newAndroidBstkFile))
			{
				File.Delete(newAndroidBstkFile);
			}
			using (StreamWriter outputFile = new StreamWriter(newAndroidBstkFile, false, Encoding.Unicode))
			{
				outputFile.Write(textWriter.ToString());
				outputFile.Flush();
			}

			if (File.Exists(newAndroidBstkOrigFile))
			{
				File.Delete(newAndroidBstkOrigFile);
			}
			using (StreamWriter outputFile = new StreamWriter(newAndroidBstkOrigFile, false, Encoding.Unicode))
			{
				outputFile.Write(textWriter.ToString());
				outputFile.Flush();
			}
		}

		/// <summary>
		/// Same serialization as WriteStreamToFile but for the single manager file, with no .orig
		/// copy.
		/// </summary>
		private void WriteToVMManagerFile(string newBstkGlobalFile, VirtualBox vmManagerXmlConfig)
		{
			StringWriter textWriter = new StringWriter();
			XmlSerializer xmlFormat = new XmlSerializer(vmManagerXmlConfig.GetType());
			xmlFormat.Serialize(textWriter, vmManagerXmlConfig);

			if (File.Exists(newBstkGlobalFile))
			{
				File.Delete(newBstkGlobalFile);
			}

			using (StreamWriter outputFile = new StreamWriter(newBstkGlobalFile, false, Encoding.Unicode))
			{
				outputFile.Write(textWriter.ToString());
				outputFile.Flush();
			}
		}
		#endregion Serialization/DeSerialization
	}

}
