/*
 * Runs one installer step, chosen by the first argument, on the properties deserialized from the
 * XML settings file named by the second. The step's result becomes the process exit code.
 */
namespace BrilaLix.renviNo.Installer
{
	using System;
	using System.ComponentModel;
	using System.IO;
	using System.Xml.Serialization;
	using BrilaLix.renviNo.Common;

	static class Program
	{
		const string Usage = "usage: HD-Installer.exe <backup|registry|upgrade-snapshot|upgrade-bstk> <settings.xml>";

		/// <returns>0 on success, the backup's own code for backup, else non-zero.</returns>
		static int Main(string[] args)
		{
			string[] commands = { "backup", "registry", "upgrade-snapshot", "upgrade-bstk" };
			// Without exactly two arguments and a known command, Main prints the usage and returns
			// 2 before opening any file.
			if (args.Length != 2 || Array.IndexOf(commands, args[0]) < 0)
			{
				Console.Error.WriteLine(Usage);
				return 2;
			}

			InstallerProperties properties;
			// The settings file is read for every command, so a missing or malformed file throws
			// out of Main instead of returning a code.
			using (FileStream settingsFile = File.OpenRead(args[1]))
			{
				properties = (InstallerProperties)new XmlSerializer(typeof(InstallerProperties)).Deserialize(settingsFile);
			}

			switch (args[0])
			{
				case "backup":
					BackgroundWorker worker = new BackgroundWorker();
					worker.WorkerReportsProgress = true;
					worker.ProgressChanged += (sender, e) => Logger.Info("Installer stage {0}", e.UserState);
					return new CreateBackup(worker, properties).CreateProductBackUp();
				case "registry":
					CreateBrilalixRegistry registry = new CreateBrilalixRegistry(properties);
					if (!registry.CreateRegistry(properties))
					{
						return 1;
					}
					// Autorun and the .apk handler are registered only after CreateRegistry
					// succeeds.
					registry.SetAutorunReg();
					registry.SetApkHandlerOpenWithRegistry();
					return 0;
				case "upgrade-snapshot":
					return new UpgradeWithSnapshot().HandleUpgrade(properties) ? 0 : 1;
				// Only upgrade-bstk reaches this branch, since the check above rejects every other
				// command.
				default:
					return new UpgradeWithLatestBstkFileStructure().HandleUpgrade(properties) ? 0 : 1;
			}
		}
	}
}
