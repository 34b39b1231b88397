/*
 * Upgrades the emulator's VM data folder from a backup copy of the previous install, working
 * through the XML machine files (".bstk") and the manager file BstkGlobal.xml. HandleUpgrade first
 * restores or rebuilds the manager file. It then picks one of two paths. Without a Snapshots
 * folder in the backup's Android folder, each VM folder is copied as it is. With one, disk and
 * attachment entries are merged from the old Android.bstk, instance files are trimmed, and the
 * snapshot disk chain is copied under new names while "_fd" disks are spliced out. Every XML edit
 * is a deserialize, change and rewrite as UTF-16. The three fields are set by HandleUpgrade and
 * read by the helpers, so it must run first.
 */
namespace BrilaLix.renviNo.Installer
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Xml.Serialization;

    using BrilaLix.renviNo.Common;
    using BrilaLix.renviNo.InstallerUtils;
    using System.Linq;

    /// <summary>
    /// Keeps per-run state in its fields, so one instance serves one upgrade call; the public
    /// helpers depend on HandleUpgrade having set those fields.
    /// </summary>
    class UpgradeWithLatestBstkFileStructure
    {
        /// <summary>
        /// Assigned in HandleUpgrade before any helper runs; CreateVBoxManagerFile,
        /// RemoveFdAttachments and the instance loops read their folders and install path from it.
        /// </summary>
        InstallerProperties mInstallerProperties = null;
        /// <summary>
        /// The "Android" folder under the new data folder; ChangeSnapshotsFileName resolves
        /// snapshot sources against it and writes the renamed disks into it.
        /// </summary>
        public string mNewDefaultVmDir;
        /// <summary>
        /// The "Android" folder under the backup data folder, the source for the merges in
        /// HandleUpgradeWithoutFd.
        /// </summary>
        public string mOldDefaultVmDir;

        /// <summary>
        /// Returns true when every step finishes and false on any exception, after logging it;
        /// nothing is rethrown, so callers see only the flag and InstallerUtils.sDiskFullFlag.
        /// </summary>
        internal bool HandleUpgrade(InstallerProperties installerProperties)
        {
            // Computed outside the try block, so an exception here propagates instead of producing
            // the false result.
            mNewDefaultVmDir = Path.Combine(installerProperties.DataDir, "Android");
            mOldDefaultVmDir = Path.Combine(installerProperties.BackupDataDir, "Android");

            try
            {
                Logger.Info("In UpgradeWithLatestBstkFileStructure");
                // Must be assigned before CopyVBoxManagerFile, because CreateVBoxManagerFile
                // builds its BrilalixServices from this field.
                this.mInstallerProperties = installerProperties;
                CopyVBoxManagerFile(installerProperties.BackupDataDir, installerProperties.DataDir);

                // The Snapshots folder in the backup's Android folder selects the path: without it
                // every VM folder is copied file by file; with it, entries are merged and the
                // snapshot chain is rebuilt.
                string factoryDiskDir = Path.Combine(installerProperties.BackupDataDir, "Android\\Snapshots");
                if (!Directory.Exists(factoryDiskDir))
                {
                    // Each registry VM name is a subfolder of both the backup and the new data
                    // folder.
                    String[] vmList = RegistryManager.Instance.VmList;
                    foreach (string vm in vmList)
                    {
                        string oldVmPath = Path.Combine(mInstallerProperties.BackupDataDir, vm);
                        string newvmPath = Path.Combine(mInstallerProperties.DataDir, vm);

                        CopyAllFilesForUpgradeWithoutFd(oldVmPath, newvmPath, vm);
                    }
                }
                else
                {
                    string oldVmPath = Path.Combine(installerProperties.BackupDataDir, "Android");
                    string newvmPath = Path.Combine(installerProperties.DataDir, "Android");
                    // The two paths passed here equal mOldDefaultVmDir and mNewDefaultVmDir, which
                    // the callee reads directly.
                    HandleUpgradeWithoutFd(oldVmPath, newvmPath);
                    if (installerProperties.IsSDCardPresent)
                    {
                        // Edits the Android.bstk.in template in the new Android folder, not the
                        // live Android.bstk.
                        AddSdCardEntryInBstkTemplateFileIfNotPresent(newvmPath);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Got exception when handling upgrade ex:{0}", ex.ToString());
                // On a full disk, the free space on the data folder's drive is logged and the
                // static flag is set for the installer.
                if (InstallerUtils.IsDiskFull(ex))
                {
                    DriveInfo driveInfo = new DriveInfo(installerProperties.DataDir);
                    long availFreeSpace = driveInfo.AvailableFreeSpace;
                    Logger.Info("SpaceAvailable is " + availFreeSpace + " in path " + installerProperties.DataDir);
                    InstallerUtils.sDiskFullFlag = true;
                }

                Logger.Info("copying brilalix users file if it exists in local app data to be debugged in full logs");
                try
                {
                    // A nested try, so a failure while saving the log cannot replace the false
                    // result; the copy name carries the registry Version and overwrites an older
                    // copy of the same version.
                    if (File.Exists(Path.Combine(RegistryManager.Instance.DataDir, "Logs\\BrilaLixUsers.log")))
                    {
                        File.Copy(Path.Combine(RegistryManager.Instance.DataDir, "Logs\\BrilaLixUsers.log"), Path.Combine(Environment.GetFolderPath
                                                      (Environment.SpecialFolder.LocalApplicationData), String.Format("BrilaLix\\BrilaLixUsers_{0}.log", RegistryManager.Instance.Version)), true);
                    }
                }
                catch (Exception exp)
                {
                    Logger.Error("Got exception while copying bsusers file... Err : " + exp.ToString());
                }
                return false;
            }
        }

        /// <summary>
        /// Adds a fixed SD card disk to the template and attaches it on port 2 of the second
        /// storage controller; the template is rewritten even when nothing changed.
        /// </summary>
        private void AddSdCardEntryInBstkTemplateFileIfNotPresent(string newvmPath)
        {
            string newAndroidBstkFile = Path.Combine(newvmPath, "Android.bstk.in");
            VirtualBox bstkObject = GetVirtualBoxSerialisedObejct(newAndroidBstkFile);
            List<HardDisk> hardDisk = bstkObject.Machine.MediaRegistry.HardDisks.HardDisk;
            // Runs only when the template has fewer than five registered disks and none at
            // SDCard.vdi; the SD card disk is added, and the device already on port 2 is moved to
            // port 3 so the new SD card can take port 2.
            if (hardDisk.Count < 5 && !hardDisk.Exists(part => part.Location == "SDCard.vdi"))
            {
                HardDisk SDCardDisk = new HardDisk();
                // The same UUID is given to the image on the new attachment below, which ties the
                // attachment to this registry entry.
                SDCardDisk.Uuid = "{6efd17fd-926c-4337-b9c7-63b2003c4ae4}";
                SDCardDisk.Location = "SDCard.vdi";
                SDCardDisk.Format = "vdi";
                SDCardDisk.Type = "Normal";
                hardDisk.Add(SDCardDisk);
                List<StorageController> storageController = bstkObject.Machine.StorageControllers.StorageController;
                // Index 1 is taken as the controller that holds the data and SD card disks, and a
                // device on port 2 is expected there, since Find returns null when there is none.
                List<AttachedDevice> attachedDevice = storageController[1].AttachedDevice;
                AttachedDevice internalSDCard = attachedDevice.Find(part => part.Port == "2");
                internalSDCard.Port = "3";
                AttachedDevice SDCard = new AttachedDevice();
                SDCard.Type = "HardDisk";
                SDCard.Port = "2";
                SDCard.Device = "0";
                Image image = new Image();
                image.Uuid = "{6efd17fd-926c-4337-b9c7-63b2003c4ae4}";
                SDCard.Image = image;
                attachedDevice.Add(SDCard);
            }

            WriteStreamToFile(newAndroidBstkFile, bstkObject);
        }

        /// <summary>
        /// Order matters: both merges must finish before RemoveAllMediaRegistryEntryFromAllVm
        /// copies attachments out of Android.bstk. The snapshot files must be copied before
        /// MakingNewBstkTreeStructure copies them to their new names. The Snapshots folder is
        /// deleted only after both tree passes have read it.
        /// </summary>
        private void HandleUpgradeWithoutFd(string oldVmPath, string newvmPath)
        {
            String[] vmList = RegistryManager.Instance.VmList;
            // for android
            CopyDataVdiInfoFromOldBstkFile(mOldDefaultVmDir, mNewDefaultVmDir);
            // SD Card
            CopySdCardInfoFromOldBstkFile(mOldDefaultVmDir, mNewDefaultVmDir);
            foreach (string vm in vmList)
            {
                // for android
                if (vm == "Android")
                {
                    // The Android folder gets only its Data.vdi and SDCard.vdi from the backup;
                    // its .bstk file is kept and edited in place.
                    CopyDataAndSdCard(mInstallerProperties.BackupDataDir, mInstallerProperties.DataDir, vm);
                }
                else
                {
                    // for all instances
                    CopyInstancesDataFromOld(mInstallerProperties.BackupDataDir, mInstallerProperties.DataDir, vm);
                    RemoveAllMediaRegistryEntryFromAllVm(mInstallerProperties.DataDir, vm);
                }
            }
            // Fills the new Android\Snapshots folder, because ChangeSnapshotsFileName copies from
            // paths under mNewDefaultVmDir.
            CopySnapshotFiles(Path.Combine(mOldDefaultVmDir, "Snapshots"), Path.Combine(mNewDefaultVmDir, "Snapshots"));
            MakingNewBstkTreeStructure(mNewDefaultVmDir, "Android");
            RemoveFdAttachments(mNewDefaultVmDir, "Android");
            // Removes the copied originals once they exist under their new flat names in the
            // Android folder.
            RemoveAllFiles(Path.Combine(mNewDefaultVmDir, "Snapshots"));
        }

        /// <summary>
        /// Copies the top-level files of srcDir and creates dstDir if needed. The skip test is a
        /// substring match on the full path, not only the file name. A file that fails to copy is
        /// logged and the loop goes on.
        /// </summary>
        private void CopyBstkFileTreeFromOld(string srcDir, string dstDir)
        {
            string[] files = Directory.GetFiles(srcDir);

            if (!Directory.Exists(dstDir))
            {
                Directory.CreateDirectory(dstDir);
            }
            foreach (string s in files)
            {
                if (s.Contains("fastboot") || s.Contains("Prebundled") || s.Contains("Root"))
                {
                    continue;
                }

                string dest = Path.Combine(dstDir, Path.GetFileName(s));
                Logger.Info("Copy: " + s + " -> " + dest);
                try
                {
                    if (File.Exists(dest))
                    {
                        // File.Copy without overwrite throws when the target exists, so any old
                        // target is deleted first.
                        File.Delete(dest);
                    }
                    File.Copy(s, dest);
                }
                catch (Exception ex)
                {
                    Logger.Error("Exception when copying " + s);
                    Logger.Error(ex.Message);
                }
            }
        }

        /// <summary>
        /// Converts the backup's Data.sparsefs and SDCard.sparsefs into Data.vdi and SDCard.vdi in
        /// the new Android folder, and throws when Utils.UpgradeAndroidUserData reports failure.
        /// </summary>
        private void ConvertSparseFsToVdiIfExists(string backupDataDir, string newDataDir)
        {
            string vmDir = Path.Combine(backupDataDir, "Android");
            string newvmDir = Path.Combine(newDataDir, "Android");
            Logger.Info($"the vmdir is {vmDir} and newvmDir is {newvmDir}");

            string userdataFilePath = Path.Combine(newvmDir, "Data.vdi");
            string internalsdFilePath = Path.Combine(newvmDir, "SDCard.vdi");

            string userdataSparseFsFilePath = Path.Combine(vmDir, "Data.sparsefs");
            string internalsdSparseFsFilePath = Path.Combine(vmDir, "SDCard.sparsefs");

            bool result = Utils.UpgradeAndroidUserData(userdataSparseFsFilePath, internalsdSparseFsFilePath, userdataFilePath, internalsdFilePath, false);
            if (!result)
            {
                Logger.Error("Error in converting sparsefs to vdi");
                throw new Exception("could not convert sparsefs to vdi");
            }
        }

        /// <summary>
        /// Restores BstkGlobal.xml from the backup, or builds a new one when the backup has none,
        /// then points each instance at its own file name.
        /// </summary>
        private void CopyVBoxManagerFile(string backupDataDir, string dataDir)
        {
            Logger.Info("In CopyVBoxManagerFile");
            string BoxManagerFileNew = Path.Combine(dataDir, "Manager\\BstkGlobal.xml");
            string BoxManagerFileOld = Path.Combine(backupDataDir, "Manager\\BstkGlobal.xml");
            if (!File.Exists(BoxManagerFileOld))
            {
                CreateVBoxManagerFile(backupDataDir, dataDir);
                return;
            }
            Logger.Info("Copying BstkGlobal.xml file from {0} to {1}", BoxManagerFileOld, BoxManagerFileNew);
            // Overwrites any manager file already in the new data folder.
            File.Copy(BoxManagerFileOld, BoxManagerFileNew, true);
            string fileData = File.ReadAllText(BoxManagerFileNew);
            foreach (string vm in RegistryManager.Instance.VmList)
            {
                if (!vm.Equals("Android", StringComparison.OrdinalIgnoreCase))
                {
                    // For instance "Android_1" the text "Android_1\Android.bstk" becomes
                    // "Android_1\Android_1.bstk"; the VM-name test ignores case, but Replace is
                    // case-sensitive and ordinal.
                    string srcBstk = Path.Combine(vm, "Android.bstk");
                    string dstBstk = Path.Combine(vm, vm + ".bstk");
                    fileData = fileData.Replace(srcBstk, dstBstk);
                }
            }
            // Written as UTF-16, the encoding the XML helpers below also read and write.
            using (StreamWriter outfile = new StreamWriter(BoxManagerFileNew, false, Encoding.Unicode))
            {
                outfile.Write(fileData);
                outfile.Flush();
            }
        }

        /// <summary>
        /// Replaces the new Android.bstk's Data.vdi registry entry, and with it its snapshot child
        /// tree, with the backup's entry; the port 1 attachment on the second controller is swapped
        /// the same way.
        /// </summary>
        private void CopyDataVdiInfoFromOldBstkFile(string oldVmPath, string newvmPath)
        {
            string newAndroidBstkFile = Path.Combine(newvmPath, "Android.bstk");
            string oldAndroidBstkFile = Path.Combine(oldVmPath, "Android.bstk");
            VirtualBox bstkObjectNew = GetVirtualBoxSerialisedObejct(newAndroidBstkFile);
            VirtualBox bstkObjectOld = GetVirtualBoxSerialisedObejct(oldAndroidBstkFile);
            List<HardDisk> hardDiskNew = bstkObjectNew.Machine.MediaRegistry.HardDisks.HardDisk;
            List<HardDisk> hardDiskOld = bstkObjectOld.Machine.MediaRegistry.HardDisks.HardDisk;

            for (int i = 0; i < hardDiskNew.Count; i++)
            {
                if (hardDiskNew[i].Location == "Data.vdi")
                {
                    for (int j = 0; j < hardDiskOld.Count; j++)
                    {
                        if (hardDiskOld[j].Location == "Data.vdi")
                        {
                            // The old entry is appended at the end, so the loop meets it again and
                            // replaces it with itself; the count stays the same and the loop ends.
                            // When the backup has no Data.vdi entry, the new one stays.
                            hardDiskNew.RemoveAt(i);
                            hardDiskNew.Add(hardDiskOld[j]);
                        }
                    }
                }
            }
            List<StorageController> storageControllerNew = bstkObjectNew.Machine.StorageControllers.StorageController;
            List<StorageController> storageControllerOld = bstkObjectOld.Machine.StorageControllers.StorageController;
            // Only the second controller is searched; port 1 there holds the Data.vdi attachment
            // paired with the entry swapped above.
            List<AttachedDevice> attachedDeviceNew = storageControllerNew[1].AttachedDevice;
            for (int i = 0; i < attachedDeviceNew.Count; i++)
            {
                if (attachedDeviceNew[i].Port == "1")
                {
                    List<AttachedDevice> attachedDeviceOld = storageControllerOld[1].AttachedDevice;
                    for (int j = 0; j < attachedDeviceOld.Count; j++)
                    {
                        if (attachedDeviceOld[j].Port == "1")
                        {
                            attachedDeviceNew.RemoveAt(i);
                            attachedDeviceNew.Add(attachedDeviceOld[j]);
                        }
                    }
                }
            }
            WriteStreamToFile(newAndroidBstkFile, bstkObjectNew);
        }

        /// <summary>
        /// Appends the backup's SDCard.vdi registry entries without removing any existing ones.
        /// When the backup attached a device on port 2, that device takes port 2 and the new file's
        /// port 2 device moves to port 3.
        /// </summary>
        private void CopySdCardInfoFromOldBstkFile(string oldVmPath, string newvmPath)
        {
            string newAndroidBstkFile = Path.Combine(newvmPath, "Android.bstk");
            string oldAndroidBstkFile = Path.Combine(oldVmPath, "Android.bstk");
            VirtualBox bstkObjectNew = GetVirtualBoxSerialisedObejct(newAndroidBstkFile);
            VirtualBox bstkObjectOld = GetVirtualBoxSerialisedObejct(oldAndroidBstkFile);
            List<HardDisk> hardDiskNew = bstkObjectNew.Machine.MediaRegistry.HardDisks.HardDisk;
            List<HardDisk> hardDiskOld = bstkObjectOld.Machine.MediaRegistry.HardDisks.HardDisk;

            for (int i = 0; i < hardDiskOld.Count; i++)
            {
                if (hardDiskOld[i].Location == "SDCard.vdi")
                {
                    hardDiskNew.Add(hardDiskOld[i]);
                }
            }
            List<StorageController> storageControllerNew = bstkObjectNew.Machine.StorageControllers.StorageController;
            List<StorageController> storageControllerOld = bstkObjectOld.Machine.StorageControllers.StorageController;
            List<AttachedDevice> attachedDeviceNew = storageControllerNew[1].AttachedDevice;
            List<AttachedDevice> attachedDeviceOld = storageControllerOld[1].AttachedDevice;

            for (int j = 0; j < attachedDeviceOld.Count; j++)
            {
                if (attachedDeviceOld[j].Port == "2")
                {
                    // Expects the new file to hold a port 2 device on the same controller; Find
                    // returns null otherwise.
                    AttachedDevice internalSDCard = attachedDeviceNew.Find(e => e.Port == "2");
                    
                    //moving bacup internal Sdcard to external
                    internalSDCard.Port = "3";

                    AttachedDevice SDCard = attachedDeviceOld[j];
                    attachedDeviceNew.Add(SDCard);

                    // Four ports, 0 to 3, are needed once port 3 is in use.
                    storageControllerNew[1].PortCount = "4";
                }
            }

            WriteStreamToFile(newAndroidBstkFile, bstkObjectNew);
        }

        /// <summary>
        /// Creates the instance folder in the new layout, ensures it holds "&lt;vm&gt;.bstk", then
        /// copies the instance's Data.vdi and SDCard.vdi from the backup.
        /// </summary>
        private void CopyInstancesDataFromOld(string backupDataDir, string newDataDir, string vm)
        {
            string newvmPath = Path.Combine(newDataDir, vm);
            string oldVm = Path.Combine(backupDataDir, vm);
            if (!Directory.Exists(newvmPath))
            {
                Directory.CreateDirectory(newvmPath);
            }
            string newAndroidBstkFile = Path.Combine(newvmPath, vm + ".bstk");
            // An existing instance file in the new layout is kept; without one, the backup copy,
            // "<vm>.bstk" or else the older name "Android.bstk", is required and the upgrade aborts
            // if it is missing.
            if (!File.Exists(newAndroidBstkFile))
            {
                string oldAndroidBstkFile = Path.Combine(oldVm, vm + ".bstk");
                if (!File.Exists(oldAndroidBstkFile))
                {
                    oldAndroidBstkFile = Path.Combine(oldVm, "Android.bstk");
                }
                if (File.Exists(oldAndroidBstkFile))
                {
                    File.Copy(oldAndroidBstkFile, newAndroidBstkFile);
                }
                else
                {
                    throw new Exception("original bstk file not exist " + oldAndroidBstkFile);
                }
            }
            CopyDataAndSdCard(backupDataDir, newDataDir, vm);
        }

        /// <summary>
        /// Copies only Data.vdi and SDCard.vdi from the backup VM folder, replacing existing
        /// targets. The new VM folder must already exist.
        /// </summary>
        private static void CopyDataAndSdCard(string backupDataDir, string newDataDir, string vm)
        {
            string vmDir = Path.Combine(newDataDir, vm);
            string backupVmDir = Path.Combine(backupDataDir, vm);
            string[] files = Directory.GetFiles(backupVmDir);
            foreach (string s in files)
            {
                string fileName = Path.GetFileName(s);
                if (fileName == "Data.vdi" || fileName == "SDCard.vdi")
                {
                    if (File.Exists(Path.Combine(vmDir, fileName)))
                    {
                        File.Delete(Path.Combine(vmDir, fileName));
                    }
                    File.Copy(s, Path.Combine(vmDir, fileName));
                }
            }
        }
        
        private void RemoveAllMediaRegistryEntryFromAllVm(string newDataDir, string vm)
        {
            // The instance file must already carry its "<vm>.bstk" name, which
            // CopyInstancesDataFromOld ensures.
            string vmBstkFile = Path.Combine(newDataDir, Path.Combine(vm, vm + ".bstk"));
            string androidBstkFile = Path.Combine(newDataDir, Path.Combine("Android", "Android.bstk"));

            VirtualBox bstkObjectNew = GetVirtualBoxSerialisedObejct(androidBstkFile);
            VirtualBox bstkObjectVm = GetVirtualBoxSerialisedObejct(vmBstkFile);

            List<HardDisk> hardDiskVm = bstkObjectVm.Machine.MediaRegistry.HardDisks.HardDisk;
            // Instance disks then come only from the attachments copied from Android.bstk below.
            hardDiskVm.Clear(); // no need of androids disk as this is instance
            List<StorageController> storageControllerNew = bstkObjectNew.Machine.StorageControllers.StorageController;
            List<StorageController> storageControllerVm = bstkObjectVm.Machine.StorageControllers.StorageController;
            List<AttachedDevice> attachedDeviceNew = storageControllerNew[0].AttachedDevice;
            List<AttachedDevice> attachedDeviceVm = storageControllerVm[0].AttachedDevice;
            // The first device on the instance's first controller is replaced by the first device
            // on Android's first controller, and moves to the end of the list.
            attachedDeviceVm.RemoveAt(0);
            attachedDeviceVm.Add(attachedDeviceNew[0]); // only dvd is required

            // for data and sdcard
            attachedDeviceNew = storageControllerNew[1].AttachedDevice;
            attachedDeviceVm = storageControllerVm[1].AttachedDevice;

            for (int i = 0; i < attachedDeviceNew.Count; i++)
            {
                // Ports 0 and 3 are copied from Android.bstk, while the instance keeps its own
                // devices on ports 1 and 2. The replacement is appended, so the loop meets it
                // again at the end and replaces it with the same object.
                if (attachedDeviceNew[i].Port.Equals("0") || attachedDeviceNew[i].Port.Equals("3"))
                {
                    for (int j = 0; j < attachedDeviceVm.Count; j++)
                    {
                        if (attachedDeviceVm[j].Port.Equals("0") || attachedDeviceVm[j].Port.Equals("3"))
                        {
                            if (attachedDeviceNew[i].Port == attachedDeviceVm[j].Port)
                            {
                                attachedDeviceVm.RemoveAt(j);
                                attachedDeviceVm.Add(attachedDeviceNew[i]); // only data and sdcard is required
                            }
                        }
                    }
                }
            }

            WriteStreamToFile(vmBstkFile, bstkObjectVm);
        }

        /// <summary>
        /// Rebuilds the snapshot chain under Data.vdi and SDCard.vdi in "&lt;vmName&gt;.bstk". Each
        /// child without "_fd" is copied to "Data_0.vdi" or "SDCard_0.vdi" (id 0, no "_0_" infix).
        /// Its descendants are then renamed through RenameFilesAndLocationForClonedInstance.
        /// Returns 0 on success; failures come out as exceptions.
        /// </summary>
        public int MakingNewBstkTreeStructure(string newDir, string vmName)
        {
            Logger.Info("In MakingNewBstkTreeStructure");
            string oldBstkFilePath = Path.Combine(newDir, vmName + ".bstk");
            VirtualBox bstkObject = GetVirtualBoxSerialisedObejct(oldBstkFilePath);
            List<HardDisk> hardDisk = bstkObject.Machine.MediaRegistry.HardDisks.HardDisk;
            for (int i = 0; i < hardDisk.Count; i++)
            {
                if (hardDisk[i].Location == "Data.vdi" || hardDisk[i].Location == "SDCard.vdi")
                {
                    for (int j = 0; j < hardDisk[i].HardDisk1.Count; j++)
                    {
                        // Children whose location contains "_fd" are left for RemoveFdAttachments,
                        // which runs after this pass.
                        if (!hardDisk[i].HardDisk1[j].Location.Contains("_fd"))
                        {
                            HardDisk MainHardDisk = hardDisk[i].HardDisk1[j];
                            ChangeSnapshotsFileName(ref MainHardDisk, false, hardDisk[i].Location, 0);
                            // The changed value is written back, so the new Location is kept
                            // whether HardDisk is a class or a struct.
                            hardDisk[i].HardDisk1[j] = MainHardDisk;
                            List<HardDisk> hardDiskInternalList1 = hardDisk[i].HardDisk1[j].HardDisk1;
                            Logger.Info("Starting to Rename Files And Location For ClonedInstance ");
                            RenameFilesAndLocationForClonedInstance(ref hardDiskInternalList1, 1, true, hardDisk[i].Location);
                            hardDisk[i].HardDisk1[j].HardDisk1 = hardDiskInternalList1;
                        }
                    }
                }
            }
            // writing to new bstk files
            string newFilePath = Path.Combine(newDir, vmName + ".bstk");
            WriteStreamToFile(newFilePath, bstkObject);
            return 0;
        }

        /// <summary>
        /// Works in two passes. The first recurses depth-first into each entry whose Location
        /// contains "Snapshots", with id + 1, so deeper levels are renamed before this one. The
        /// second renames this level. With fileName "Data.vdi", level id 1 gets "Data_0_1.vdi" and
        /// its children get "Data_0_2.vdi".
        /// </summary>
        void RenameFilesAndLocationForClonedInstance(ref List<HardDisk> hardDiskInternalList, int id, bool defaultSnapshotCreated, string fileName)
        {
            Logger.Info("In RenameFilesAndLocationForClonedInstance ");
            if (hardDiskInternalList.Count != 0)
            {
                for (int i = 0; i < hardDiskInternalList.Count; i++)
                {
                    /* Setting Depth First Order*/
                    if (hardDiskInternalList[i].Location.Contains("Snapshots"))
                    {
                        List<HardDisk> hardDiskInternalList1 = hardDiskInternalList[i].HardDisk1;
                        RenameFilesAndLocationForClonedInstance(ref hardDiskInternalList1, id + 1, true, fileName);
                    }
                }

                for (int i = 0; i < hardDiskInternalList.Count; i++)
                {
                    /* Rename Fils which doesnt have parent inside Snapshot Folder*/
                    if (hardDiskInternalList[i].Location.Contains(fileName))
                    {
                        HardDisk bstkhardDisk = hardDiskInternalList[i];
                        ChangeFileName(ref bstkhardDisk);
                    }
                    else if (hardDiskInternalList[i].Location.Contains("Snapshots"))
                    {
                        HardDisk snapshotFileInfo = hardDiskInternalList[i];
                        ChangeSnapshotsFileName(ref snapshotFileInfo, defaultSnapshotCreated, fileName, id);
                    }
                }
            }
        }

        /// <summary>
        /// Renames the disk file on disk first and only then updates Location, so the XML never
        /// points at a name that was not created. Errors are logged and rethrown, which aborts the
        /// upgrade.
        /// </summary>
        private void ChangeFileName(ref HardDisk hardDisk)
        {
            try
            {
                string vmPath;
                string newfileName;
                GetNewFileName(hardDisk, out vmPath, out newfileName);
                // Location is used as given; a relative path resolves against the process's
                // current folder.
                File.Move(hardDisk.Location, Path.Combine(vmPath, newfileName));
                hardDisk.Location = Path.Combine(vmPath, newfileName);
            }
            catch (Exception ex)
            {
                Logger.Error("Error in changing name " + ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Appends the VM number taken from the disk's folder name: "…\Android_2\Data.vdi" gives
        /// "Data_2.vdi".
        /// </summary>
        private void GetNewFileName(HardDisk hardDisk, out string vmPath, out string newfileName)
        {
            vmPath = Path.GetDirectoryName(hardDisk.Location);
            string fileName = Path.GetFileNameWithoutExtension(hardDisk.Location);
            // Takes only the single character after the last '_' in the folder path, so
            // "Android_12" yields "1". With no '_', index 0 is used and the path's first character
            // is taken.
            string id = vmPath.ElementAt(vmPath.LastIndexOf('_') + 1).ToString();
            newfileName = fileName + '_' + id + Path.GetExtension(hardDisk.Location);
        }

        /// <summary>
        /// Copies a snapshot disk, located relative to mNewDefaultVmDir, to a flat name in that
        /// folder and points Location at the new absolute path. The source stays until
        /// RemoveAllFiles clears Snapshots.
        /// </summary>
        private void ChangeSnapshotsFileName(ref HardDisk hardDisk, bool defaultSnapshotCreated, string fileName, int id)
        {
            // Making new path
            string fileLoc = Path.Combine(mNewDefaultVmDir, hardDisk.Location);
            string newFileLoc = null;
            if (!defaultSnapshotCreated)
            {
                // Top level: "Data.vdi" with id 0 gives "Data_0.vdi".
                newFileLoc = Path.Combine(mNewDefaultVmDir, Path.GetFileNameWithoutExtension(fileName) + "_" + (id) + Path.GetExtension(fileName));
            }
            else
            {
                // Deeper levels: "Data.vdi" with id 1 gives "Data_0_1.vdi".
                newFileLoc = Path.Combine(mNewDefaultVmDir, Path.GetFileNameWithoutExtension(fileName) + "_0_" + (id) + Path.GetExtension(fileName));
            }

            // A name already taken, as by another branch at the same depth, gets a counter, e.g.
            // "Data_0_2_1.vdi".
            string newFileLocWithoutExtension = Path.ChangeExtension(newFileLoc, null);
            for (int n = 1; File.Exists(newFileLoc); n++)
            {
                newFileLoc = newFileLocWithoutExtension + "_" + n + Path.GetExtension(fileName);
            }

            hardDisk.Location = newFileLoc;
            File.Copy(fileLoc, newFileLoc);
        }

        /// <summary>
        /// Removes each "_fd" child of Data.vdi and SDCard.vdi by lifting its children one level
        /// up. The chain base → fd → child becomes base → child.
        /// </summary>
        public void RemoveFdAttachments(string newDir, string vmName)
        {
            Logger.Info("In Removing factory disk");
            string oldBstkFilePath = Path.Combine(newDir, vmName + ".bstk");
            VirtualBox bstkObject = GetVirtualBoxSerialisedObejct(oldBstkFilePath);
            List<HardDisk> hardDisk = bstkObject.Machine.MediaRegistry.HardDisks.HardDisk;
            for (int i = 0; i < hardDisk.Count; i++)
            {
                if (hardDisk[i].Location == "Data.vdi" || hardDisk[i].Location == "SDCard.vdi")
                {
                    for (int j = 0; j < hardDisk[i].HardDisk1.Count; j++)
                    {
                        if (hardDisk[i].HardDisk1[j].Location.Contains("_fd"))
                        {
                            List<HardDisk> hardDiskInternalList = hardDisk[i].HardDisk1[j].HardDisk1;
                            for (int k = 0; k < hardDiskInternalList.Count; k++)
                            {

                                string fileName = Path.Combine(mInstallerProperties.InstallDir, "BstkVMMgr.exe");

                                // Re-parents the child disk's file to the top-level disk's UUID
                                // through BstkVMMgr.exe, matching the new place it takes in the
                                // XML tree.
                                string args = "internalcommands sethdparentuuid \"" + hardDiskInternalList[k].Location + "\" " + hardDisk[i].Uuid;
                                Utils.RunCmd(fileName, args, null);

                                HardDisk childHardDisk = hardDiskInternalList[k];
                                ChangeFileName(ref childHardDisk);
                                // The renamed child is appended to the list being walked, so the j
                                // loop visits it later; it is skipped because its name does not
                                // contain "_fd".
                                hardDisk[i].HardDisk1.Add(childHardDisk);
                            }
                            // Only the XML entry is removed here; the "_fd" disk file itself is
                            // not deleted.
                            hardDisk[i].HardDisk1.Remove(hardDisk[i].HardDisk1[j]);
                        }
                    }
                }
            }
            string newFilePath = Path.Combine(newDir, vmName + ".bstk");
            WriteStreamToFile(newFilePath, bstkObject);
        }

        /// <summary>
        /// Copies only top-level files and overwrites existing ones; a missing source folder leaves
        /// the destination untouched.
        /// </summary>
        static private void CopySnapshotFiles(string srcPath, string destPath)
        {
            Logger.Info("Copying Snapshots files from src: {0} to dst: {1}", srcPath, destPath);

            if (Directory.Exists(srcPath))
            {
                if (!Directory.Exists(destPath))
                {
                    Directory.CreateDirectory(destPath);
                }

                string[] files = Directory.GetFiles(srcPath);
                foreach (var file in files)
                {
                    Logger.Info("Copying file: " + file);
                    File.Copy(file, Path.Combine(destPath, Path.GetFileName(file)), true);
                }
            }
        }

        /// <summary>
        /// Used on the path without a Snapshots folder. Every file except the three named base
        /// images is copied into the new VM folder, replacing what is there.
        /// </summary>
        static private void CopyAllFilesForUpgradeWithoutFd(string srcPath, string destPath, string vmName)
        {
            Logger.Info("Copying All Files For Upgrade Without Factory Disk ");

            // The Android folder is not created here, so it must already exist in the new data
            // folder.
            if (!Directory.Exists(destPath) && vmName != "Android")
            {
                Directory.CreateDirectory(destPath);
            }
            string[] files = Directory.GetFiles(srcPath);
            foreach (var file in files)
            {
                string fileName = Path.GetFileName(file);
                if (fileName == "fastboot.vdi" || fileName == "Root.vdi" || fileName == "Prebundled.vdi") continue;
                // An instance file under the older name "Android.bstk" takes "<vm>.bstk", the name
                // the manager file now gives it, unless the backup holds that name too.
                if (fileName == "Android.bstk" && vmName != "Android" && !File.Exists(Path.Combine(srcPath, vmName + ".bstk")))
                {
                    fileName = vmName + ".bstk";
                }
                if (File.Exists(Path.Combine(destPath, fileName)))
                {
                    File.Delete(Path.Combine(destPath, fileName));
                }

                File.Copy(file, Path.Combine(destPath, fileName), true);
            }

        }

        /// <summary>
        /// Deletes only top-level files before the non-recursive Directory.Delete, which throws if
        /// any subfolder remains.
        /// </summary>
        static private void RemoveAllFiles(string path)
        {
            if (Directory.Exists(path))
            {
                string[] files = Directory.GetFiles(path);
                foreach (var file in files)
                {
                    File.Delete(file);
                }

                Directory.Delete(path);
            }
        }

        /// <summary>
        /// Builds BstkGlobal.xml when the backup lacks one. A fresh config is installed, then a
        /// machine entry is added for each non-Android VM, giving the UUID read from its backup
        /// file and the new "&lt;vm&gt;\&lt;vm&gt;.bstk" path.
        /// </summary>
        private void CreateVBoxManagerFile(string backupDataDir, string dataDir)
        {
            Logger.Info("In CreateVBoxManagerFile");
            string vBoxManagerFile = Path.Combine(dataDir, "Manager\\BstkGlobal.xml");
            BrilalixServices brilalixServices = new BrilalixServices(mInstallerProperties);
            if (!brilalixServices.InstallVirtualBoxConfig(dataDir))
            {
                // Thrown inside HandleUpgrade's try, so the upgrade returns false.
                throw new Exception("Could not copy bstkglobal.xml.in into bstkglobal.xml file while upgrading...bstkglobal path : " + vBoxManagerFile);
            }
            VirtualBox vmManagerXmlConfig = GetVBoxManagerSerializedObject(vBoxManagerFile);
            foreach (string vm in RegistryManager.Instance.VmList)
            {
                Logger.Info("Making vm entry in Manager file for vm name : " + vm);
                if (!vm.Equals("Android", StringComparison.InvariantCultureIgnoreCase))
                {
                    string oldBstkFilePath = Path.Combine(vm, "Android.bstk");
                    string newVmFilePath = Path.Combine(vm, vm + ".bstk");
                    // Prefers the backup's "<vm>.bstk" and falls back to the older "Android.bstk"
                    // name, the same lookup CopyInstancesDataFromOld uses.
                    string oldBstkPath = Path.Combine(backupDataDir, newVmFilePath);
                    if (!File.Exists(oldBstkPath))
                    {
                        oldBstkPath = Path.Combine(backupDataDir, oldBstkFilePath);
                    }
                    Logger.Info("Old bstk file path : " + oldBstkPath);
                    VirtualBox bstkObject = GetVirtualBoxSerialisedObejct(oldBstkPath);
                    MachineEntry machineEntry = new MachineEntry();
                    machineEntry.Uuid = bstkObject.Machine.Uuid;
                    machineEntry.Src = Path.Combine(dataDir, newVmFilePath);
                    vmManagerXmlConfig.Global.MachineRegistry.MachineEntry.Add(machineEntry);
                }
            }
            WriteToVMManagerFile(vBoxManagerFile, vmManagerXmlConfig);
        }

        /// <summary>
        /// File.ReadAllText picks the encoding from a byte-order mark, or UTF-8 without one. The
        /// text is then rewritten as UTF-16 with a byte-order mark.
        /// </summary>
        private void SaveFileInUnicode(string filePath)
        {
            string fileContent = File.ReadAllText(filePath);
            using (StreamWriter outfile = new StreamWriter(filePath, false, System.Text.Encoding.Unicode))
            {
                outfile.Write(fileContent);
                outfile.Flush();
                outfile.Close();
            }
        }

        /// <summary>
        /// Re-encodes the file as UTF-16 before deserializing; a failure there is logged and
        /// reading still goes ahead with the file as it is.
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
            FileStream bstkFileStream = File.OpenRead(filePath);
            XmlSerializer bstkSerialiser = new XmlSerializer(typeof(VirtualBox));
            VirtualBox bstkObject = (VirtualBox)bstkSerialiser.Deserialize(bstkFileStream);
            bstkFileStream.Close();
            return bstkObject;
        }

        /// <summary>
        /// Same steps as GetVirtualBoxSerialisedObejct. The manager file deserializes to the same
        /// VirtualBox root type, with its data under Global instead of Machine.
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
            FileStream bstkFileStream = File.OpenRead(filePath);
            XmlSerializer bstkSerialiser = new XmlSerializer(typeof(VirtualBox));
            VirtualBox vmManagerXmlConfig = (VirtualBox)bstkSerialiser.Deserialize(bstkFileStream);
            bstkFileStream.Close();
            return vmManagerXmlConfig;
        }

        /// <summary>
        /// Serializing to a StringWriter yields an XML declaration with encoding "utf-16", which
        /// the Encoding.Unicode writer matches. Serializing before deleting means a serialization
        /// error leaves the existing file in place.
        /// </summary>
        public void WriteStreamToFile(string newAndroidBstkFile, VirtualBox vBoxConfigNew)
        {
            StringWriter writer = new StringWriter();
            XmlSerializer serialiser = new XmlSerializer(vBoxConfigNew.GetType());
            serialiser.Serialize(writer, vBoxConfigNew);
            if (File.Exists(newAndroidBstkFile))
            {
                File.Delete(newAndroidBstkFile);
            }
            using (StreamWriter outfile = new StreamWriter(newAndroidBstkFile, false, System.Text.Encoding.Unicode))
            {
                outfile.Write(writer.ToString());
                outfile.Flush();
            }
        }

        /// <summary>
        /// Same steps as WriteStreamToFile, used for BstkGlobal.xml.
        /// </summary>
        private void WriteToVMManagerFile(string newBstkGlobalFile, VirtualBox vmManagerXmlConfig)
        {
            StringWriter writer = new StringWriter();
            XmlSerializer serialiser = new XmlSerializer(vmManagerXmlConfig.GetType());
            serialiser.Serialize(writer, vmManagerXmlConfig);
            if (File.Exists(newBstkGlobalFile))
            {
                File.Delete(newBstkGlobalFile);
            }
            using (StreamWriter outfile = new StreamWriter(newBstkGlobalFile, false, System.Text.Encoding.Unicode))
            {
                outfile.Write(writer.ToString());
                outfile.Flush();
            }
        }
    }
}
