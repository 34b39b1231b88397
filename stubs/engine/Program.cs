// Plain stand-in for the engine's tools that the installer runs from the install folder, laid there
// as BstkVMMgr.exe (the disk tool) and as HD-VmManager.exe (the VM manager). Each run appends its
// command line to <tool name>.log beside the exe; "convertfromsparsefs <sparsefs folder> <image>"
// writes the image from the files of the folder, and fails when the folder is missing.
namespace BrilaLix.Stubs.Engine
{
	using System;
	using System.IO;
	using System.Linq;

	static class Program
	{
		static int Main(string[] args)
		{
			string exePath = Environment.GetCommandLineArgs()[0];
			File.AppendAllText(Path.ChangeExtension(exePath, ".log"), string.Join(" ", args) + Environment.NewLine);
			if (args.Length == 3 && args[0] == "convertfromsparsefs")
			{
				if (!Directory.Exists(args[1]))
				{
					Console.Error.WriteLine("no sparsefs folder " + args[1]);
					return 1;
				}
				using (FileStream image = File.Create(args[2]))
				{
					foreach (string part in Directory.GetFiles(args[1]).OrderBy(name => name))
					{
						byte[] data = File.ReadAllBytes(part);
						image.Write(data, 0, data.Length);
					}
				}
			}
			return 0;
		}
	}
}
