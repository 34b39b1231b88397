namespace BrilaLix.renviNo.Installer
{
	/// <summary>
	/// The stages that the installer reports as its progress.
	/// </summary>
	public enum InstallerStages
	{
		INSTALLER_STAGE_REG_BACKUP
	}
}
