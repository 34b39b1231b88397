/*
 * Tests the registry step through CreateBrilalixRegistry: the product values, each VM's boot line,
 * block devices and shifted ports, and the autorun and .apk handler keys. It also covers the
 * upgrade form of the boot line, failure on a VM name whose suffix is not a number, partial
 * restore of user info, and codes served by a local HttpListener that answers as the cloud host.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using BrilaLix.renviNo.Common;
using BrilaLix.renviNo.Installer;
using Microsoft.Win32;
using Xunit;

public class RegistryJobTests : InstallerTest
{
	[Fact]
	public void RegistryJob_WritesProductAndVmSettingsAutorunAndApkHandler()
	{
		Assert.True(RunRegistryJob());

		string[] version = Strings.Version.Split('.');
		// VersionBuild is the fourth dotted field of Strings.Version, parsed as an int.
		Assert.Equal(int.Parse(version[3]), Value("", "VersionBuild"));
		string guid = (string)Value("", "UserGuid");
		Assert.True(Guid.TryParse(guid, out _));
		Assert.Equal(new[] { "Android", "Android_1" }, Value("", "VmList"));
		Assert.Equal(3, ((string[])Value("", "LogRotatorRules")).Length);
		// 'bgp' matches the OEM default in the Oem class.
		Assert.EndsWith("manifest_" + Strings.Version + "_bgp", (string)Value("", "UpdaterManifestUrl"));
		// The cloud host is unreachable: no bot stats and no codes, but the step goes on.
		Assert.Equal(0, Value("", "SendBotsCheckStats"));

		string boot = BootParameters("Android");
		Assert.StartsWith("ROOT=/dev/sda1 SRC=/android DATA=/dev/sdb1 PREBUNDLEDAPPSFS=/dev/sdc1 ", boot);
		// With no cloud answer, the code keys are still written, with empty values.
		Assert.Contains(" caCode= pcode= ", boot);
		Assert.Contains(" GUID=" + guid + " ", boot);
		// SDCARD and UPGRADE appear only when the properties flag an SD card and an upgrade, and
		// both flags are false by default.
		Assert.DoesNotContain("SDCARD=", boot);
		Assert.DoesNotContain("UPGRADE=", boot);
		Assert.DoesNotContain("caSelector=", boot);

		// Android_1 has index 1, so each of its ports is shifted by 10.
		Assert.Equal(9999, Value(@"\Guests\Android", "BstAndroidPort"));
		Assert.Equal(10009, Value(@"\Guests\Android_1", "BstAndroidPort"));
		Assert.Equal(12010, Value(@"\Guests\Android_1", "NetworkRedirectUdp12000"));
		// The five rules match the five NetworkRedirect ports, each pairing the base port with its
		// shifted value.
		Assert.Equal(new[] { "tcp:5555:5565", "tcp:6666:6676", "tcp:7777:7787", "tcp:9999:10009", "udp:12000:12010" },
			Value(@"\Guests\Android_1", "NetworkInboundRules"));
		Assert.StartsWith(Path.Combine(Properties.DataDir, "Android_1"), (string)Value(@"\Guests\Android_1", "Kernel"));
		Assert.EndsWith("kernel.elf", (string)Value(@"\Guests\Android_1", "Kernel"));
		Assert.True((int)Value(@"\Guests\Android_1", "WindowWidth") > 0);
		Assert.Equal("BstSharedFolder", Value(@"\Guests\Android_1", "SharedFolder0Name"));

		using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
		{
			// Autorun goes to the current user's Run key, with the agent path quoted.
			Assert.Equal("\"" + Path.Combine(Properties.InstallDir, "HD-Agent.exe") + "\"", run.GetValue("BrilaLix Agent"));
		}
		using (RegistryKey command = Registry.ClassesRoot.OpenSubKey(@".apk\Shell\open\command"))
		{
			// The default value of the open command passes the clicked file as a quoted %1.
			Assert.Equal("\"" + Path.Combine(Properties.InstallDir, "HD-ApkHandler.exe") + "\" \"%1\"", command.GetValue(""));
		}
	}

	[Fact]
	public void UpgradeWithSdCardAndPartialUpgrade_MovesPrebundledAndAddsDevices()
	{
		Properties.IsUpgradeScenario = true;
		Properties.IsSDCardPresent = true;
		Properties.IsPartialUpgrade = true;

		Assert.True(RunRegistryJob());

		string boot = BootParameters("Android_1");
		// The SD card takes sdc1, so the prebundled apps move to sdd1.
		Assert.StartsWith("ROOT=/dev/sda1 SRC=/android DATA=/dev/sdb1 SDCARD=/dev/sdc1  PREBUNDLEDAPPSFS=/dev/sdd1 ", boot);
		Assert.EndsWith(" UPGRADE=/dev/sde1 GlTransport=3", boot);
		// The block devices match the boot line: the SD card on sdc1, the prebundled apps on sdd1.
		Assert.EndsWith("SDCard.vdi", (string)Value(@"\Guests\Android_1", "BlockDevice2Path"));
		Assert.Equal("sdd1", Value(@"\Guests\Android_1", "BlockDevice3Name"));
		Assert.EndsWith("Prebundled.vdi", (string)Value(@"\Guests\Android_1", "BlockDevice3Path"));
		Assert.Equal("sde1", Value(@"\Guests\Android_1", "BlockDevice4Name"));
		// Update.vdi is taken from the Android folder, even for Android_1.
		Assert.Equal(Path.Combine(Properties.DataDir + "\\", "Android", "Update.vdi"), Value(@"\Guests\Android_1", "BlockDevice4Path"));
		Assert.Equal(1, Value("", "IsUpgrade"));
	}

	[Fact]
	public void VmNameWithNonNumericIndex_FailsTheStep()
	{
		Properties.VmList = new[] { "Android_x" };

		// The test calls the step directly to see its false result, which the step returns instead
		// of throwing.
		Assert.False(new CreateBrilalixRegistry(Properties).CreateRegistry(Properties));
	}

	[Fact]
	public void UserInfoFileWithABadLine_RestoresUpToItAndIsKept()
	{
		string userInfoFile = Path.Combine(Path.GetTempPath(), Strings.UserInfoBackupFileName);
		// Each line is read as a name, a space and a value, and the middle line has no space.
		File.WriteAllLines(userInfoFile, new[] { "RegisteredEmail user@example.com", "no-space-here", "Token secret" });

		Assert.True(RunRegistryJob());

		Assert.Equal("user@example.com", Value("", "RegisteredEmail"));
		// Restoring stops at the bad line, so the Token after it is never written.
		Assert.Null(Value("", "Token"));
		// The file is kept when not every line was restored, unlike the full restore in
		// BackupJobTests.
		Assert.True(File.Exists(userInfoFile));
	}

	[Fact]
	public void CloudAnswer_SetsBotStatsAndCodes()
	{
		int port = FreePort();
		using (var cloud = new HttpListener())
		{
			cloud.Prefixes.Add("http://127.0.0.1:" + port + "/");
			cloud.Start();
			var server = new Thread(() =>
			{
				// Serves exactly two requests: /stats/enable_btstats gets a success answer, and
				// any other path gets the codes.
				for (int i = 0; i < 2; i++)
				{
					HttpListenerContext context = cloud.GetContext();
					string body = context.Request.Url.AbsolutePath == "/stats/enable_btstats"
						? "{\"success\": true}"
						: "{\"caCode\": \"4\", \"pcode\": \"ngpl\", \"country\": \"US\", \"caSelector\": \"se_1\", \"noChangesDroidG\": \"\"}";
					byte[] data = Encoding.UTF8.GetBytes(body);
					context.Response.OutputStream.Write(data, 0, data.Length);
					context.Response.Close();
				}
			});
			server.Start();
			Properties.CloudHost = "http://127.0.0.1:" + port;

			Assert.True(RunRegistryJob());
			// The wait is bounded so that a step making fewer requests cannot hang the test.
			server.Join(5000);
		}

		Assert.Equal(1, Value("", "SendBotsCheckStats"));
		string boot = BootParameters("Android");
		// country is added before caCode and pcode.
		Assert.Contains(" country=US caCode=4 pcode=ngpl ", boot);
		Assert.Contains(" caSelector=se_1 ", boot);
		// An empty code such as noChangesDroidG is left off the boot line.
		Assert.DoesNotContain("noChangesDroidG=", boot);
	}

	static int FreePort()
	{
		// Port 0 lets the system pick a free port, which is read back and then released for the
		// HttpListener.
		var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		int port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}
}
