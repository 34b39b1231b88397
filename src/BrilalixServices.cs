namespace BrilaLix.renviNo.Installer
{
	using System;
	using System.IO;
	using BrilaLix.renviNo.Common;

	/// <summary>
	/// Sets up the engine's configuration in the data folder.
	/// </summary>
	public class BrilalixServices
	{
		public BrilalixServices(InstallerProperties installerProperties)
		{
		}

		/// <summary>
		/// Makes the engine's manager file, Manager\BstkGlobal.xml, from its template.
		/// </summary>
		/// <returns>false, logged, when the template cannot be copied.</returns>
		public bool InstallVirtualBoxConfig(string dataDir)
		{
			string managerFile = Path.Combine(dataDir, "Manager\\BstkGlobal.xml");
			try
			{
				File.Copy(managerFile + ".in", managerFile, true);
				return true;
			}
			catch (Exception e)
			{
				Logger.Error("Could not make {0} from its template: {1}", managerFile, e.Message);
				return false;
			}
		}
	}
}
