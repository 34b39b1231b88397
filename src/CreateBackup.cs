namespace BrilaLix.renviNo.Installer
{
	using System.ComponentModel;
	using BrilaLix.renviNo.Common;
	using BrilaLix.renviNo.InstallerUtils;

	/// <summary>
	/// class to perfor Registry and other installerProperties backup operations.
	/// </summary>
	public class CreateBackup
	{
		InstallerProperties installerProperties;
		BackgroundWorker bwInstallProduct;

		/// <summary>
		/// Initializes a new instance of the <see cref="CreateBackup"/> class.
		/// </summary>
		/// <param name="bwInstallProduct">Background worker to show the progress</param>
		/// <param name="installerProperties">installer properties containing all pathes and vm list</param>
		public CreateBackup(BackgroundWorker bwInstallProduct, InstallerProperties installerProperties)
		{
			this.bwInstallProduct = bwInstallProduct;
			this.installerProperties = installerProperties;
		}

		/// <summary>
		/// Method for backing up all the pre-install registry entries
		/// </summary>
		/// <returns>Returns true if success, else returns false.</returns>
		bool CreateRegFileBackup()
		{
			Logger.Info("CreateRegFileBackup start");

			// A false return stops the product backup with -25 before any install or data folder
			// is copied.
			if (!InstallerUtils.BackUpRegFile(RegistryManager.Instance.BaseKeyPath, this.installerProperties.IsPrevInstallationRegistryPermissionWithFullAccess))
			{
				Logger.Error("RegistryBackup step failed");
				return false;
			}

			Logger.Info("CreateRegFileBackup end");
			return true;
		}

		/// <summary>
		/// Create backup of previous install. i.e user info, regs, install and data folders
		/// </summary>
		/// <returns>Returns 0 if success, else a negative error code.</returns>
		public int CreateProductBackUp()
		{
			Logger.Info("CreateProductBackUpAndUninstall start");

			bwInstallProduct.ReportProgress((int)InstallerStages.INSTALLER_STAGE_REG_BACKUP,
				InstallerStages.INSTALLER_STAGE_REG_BACKUP.ToString());

			// Quitting first keeps running product processes from changing the registry or holding
			// folder files open while they are backed up.
			InstallerUtils.QuitBrilalixHard();

			BSData regData = new BSData();

			// Codes and user info are read before the registry file backup, so they are saved even
			// if later steps fail.
			regData.BackUpCaCodePCodeNCaSelector();
			regData.BackUpUserInfo();

			if (!CreateRegFileBackup())
			{
				return -25;
			}

			// Error codes run -25, -26, -27 in step order, so the code tells which backup failed;
			// a later step is never tried after an earlier one fails.
			if (!regData.BackUpPreviousFoldersDuringUpgrade(this.installerProperties.InstallDir, this.installerProperties.BackupInstallDir))
			{
				return -26;
			}

			if (!regData.BackUpPreviousFoldersDuringUpgrade(this.installerProperties.DataDir, this.installerProperties.BackupDataDir))
			{
				return -27;
			}

			Logger.Info("CreateProductBackUpAndUninstall end");
			return 0;
		}
	}
}
