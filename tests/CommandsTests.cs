using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using epsHelper;
using epsLog;
using galbeVex;
using lanmeNex;
using Xunit;

namespace PrinterCounters.Tests
{
    public class CommandsTests
    {
        /// <summary>
        /// Must match the service name the programs use, since it names the status file.
        /// </summary>
        const string Service = "Printer Counters Local";

        static Settings Saved()
        {
            // Reads back the settings file that the child process wrote.
            return new SettingsDAL(new Log("Test")).GetSettings();
        }

        [Fact]
        public void GetSitesKeysStoresTheKeysAndTheSiteName()
        {
            using (var cloud = new Cloud())
            {
                // Saves only an auth key and one site with an empty key, for the command to fill
                // in.
                Cloud.SaveSettings("U1", "", "", "");
                cloud.Run("PrinterCountersCommands", "_GetSitesKeys_ \"Front Office\"");
                Settings settings = Saved();
                Assert.Equal("DK-U1", settings.DealerKey);
                Assert.StartsWith("CK-", settings.CustomerKey);
                Assert.StartsWith("SK-", settings.Sites[0].SiteKey);
                Assert.Equal("Front Office", settings.Sites[0].Name);
            }
        }

        [Fact]
        public void GetSitesKeysWithoutAuthKeyLogsTheError()
        {
            using (var cloud = new Cloud())
            {
                Cloud.SaveSettings("", "", "", "");
                cloud.Run("PrinterCountersCommands", "_GetSitesKeys_ Shop");
                Assert.Contains("GetSitesKeys ERROR 404", Cloud.Log("PrinterCountersCommands"));
                // A failed request leaves the dealer key empty.
                Assert.Equal("", Saved().DealerKey);
            }
        }

        [Fact]
        public void ReadSignalSendsTheKeys()
        {
            using (var cloud = new Cloud())
            {
                Cloud.SaveSettings("U1", "D1", "C1", "K1");
                // The site key in the request comes from the argument K9, not from the saved K1.
                cloud.Run("PrinterCountersCommands", "_READ_SIGNAL_ ReadSignal K9");
                cloud.WaitFor("GET /SetSignal?DealerKey=D1&CustomerKey=C1&SiteKey=K9&Logged=");
            }
        }

        [Fact]
        public void UpdateVersionDownloadsChecksAndRunsTheUpdater()
        {
            using (var cloud = new Cloud())
            {
                Cloud.SaveSettings("U1", "D1", "C1", "K1");
                // The service starts as Running and must be Stopped after the update.
                Cloud.SetService(Service, "Running");
                // The updater is replaced by a script that records the argument it receives.
                string updater = Cloud.FakeProgram("LocalPrinterCountersUpdater");
                cloud.Run("PrinterCountersCommands", "_UPDATE_VERSION_ v3 K1");
                // The .ran file appears only when the script runs.
                Cloud.Until(() => File.Exists(updater), "updater ran");
                string name = File.ReadAllText(updater).Trim();
                Assert.StartsWith("LocalPrinterCounters_v3.", name);
                Assert.True(File.Exists(Cloud.Bin + "Versions/" + name));
                Assert.Equal("Stopped", Cloud.ServiceStatus(Service));

                File.Delete(updater);
                // With an empty site key argument, the request is expected to use the saved K1.
                cloud.Run("PrinterCountersCommands", "_UPDATE_VERSION_ v4 \"\"");
                cloud.WaitFor("GET /DownloadClientVersion?VersionKey=v4&SiteKey=K1");
            }
        }

        [Fact]
        public void ServiceCommandsStartStopAndRestart()
        {
            using (var cloud = new Cloud())
            {
                Cloud.SaveSettings("U1", "D1", "C1", "K1");
                Cloud.SetService(Service, "Stopped");
                // Run waits for the program to exit, so the status file is already written when it
                // is read.
                cloud.Run("PrinterCountersCommands", "_STARTSERVICE_");
                Assert.Equal("Running", Cloud.ServiceStatus(Service));
                cloud.Run("PrinterCountersCommands", "_RESTARTSERVICE_");
                Assert.Equal("Running", Cloud.ServiceStatus(Service));
                // A restart must end as Running, and the log must record the stop step.
                Assert.Contains("Service stopped::" + Service, Cloud.Log("PrinterCountersCommands"));

                cloud.Run("PrinterCountersCommands", "_UNINSTALL_LOCAL_PRINTER_COUNTERS_");
                // Uninstall sends this machine's name and stops the service.
                Assert.Contains(Environment.MachineName, cloud.WaitFor("GET /SetClientUninstall?DealerKey=D1&CustomerKey=C1&SiteKey=K1&ClientUninstall="));
                Assert.Equal("Stopped", Cloud.ServiceStatus(Service));

                // The old service has its own name and status file.
                Cloud.SetService("epsService", "Running");
                cloud.Run("PrinterCountersCommands", "_UNINSTALL_OLD_LOCAL_PRINTER_COUNTERS_");
                Assert.Equal("Stopped", Cloud.ServiceStatus("epsService"));
            }
        }

        [Fact]
        public void SendDetailsAndGsiSendThisMachinesDetails()
        {
            using (var cloud = new Cloud())
            {
                Cloud.SaveSettings("U1", "D1", "C1", "K1");
                cloud.Run("PrinterCountersCommands", "_SEND_DETAILS_");
                string line = cloud.WaitFor("GET /SetClientInfo?DealerKey=D1&CustomerKey=C1&SiteKey=K1&ClientInfo=");
                Assert.Contains("\"ComputerName\":\"" + Environment.MachineName + "\"", line);
                Assert.Matches("\"IPAddress\":\"\\d+\\.\\d+\\.\\d+\\.\\d+\"", line);

                // _GSI_ must start a stopped service and send the details a second time.
                Cloud.SetService(Service, "Stopped");
                cloud.Run("PrinterCountersCommands", "_GSI_");
                Cloud.Until(() => cloud.Lines.Count(l => l.StartsWith("GET /SetClientInfo")) == 2, "second SetClientInfo");
                Assert.Equal("Running", Cloud.ServiceStatus(Service));
            }
        }

        [Fact]
        public void GetAuthKeyReadsTheKeyFromTheRunningInstaller()
        {
            using (var cloud = new Cloud())
            {
                Cloud.SaveSettings("", "", "", "K1");
                string folder = Path.Combine(Path.GetTempPath(), "msi" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                File.Copy("/bin/sh", Path.Combine(folder, "msiexec"));
                Process.Start("chmod", "+x " + folder + "/msiexec").WaitForExit();
                // sh runs the -c script and keeps the rest only as its own arguments, so "/i …msi"
                // stays visible in the command line. The trailing ":" stops the shell from
                // replacing itself with sleep.
                cloud.Start(folder + "/msiexec", "-c \"sleep 30; :\" /i LocalPrinterCounters@KEY123@.msi");
                cloud.Run("PrinterCountersCommands", "_GET_AUTH_KEY_");
                // The key is the text between the @ signs in the installer's file name.
                Assert.Equal("KEY123", Saved().AuthKey);
                Assert.Equal("Customer 1", Saved().CustomerName);
            }
        }

        [Fact]
        public void CheckNewVersionCommandPutsTheStagedCheckerInPlace()
        {
            string checker = Cloud.Bin + "LocalPCCheckNewVersion.exe";
            // The real checker is saved and restored in finally, so later tests still run the real
            // program.
            byte[] original = File.ReadAllBytes(checker);
            try
            {
                File.WriteAllText(Cloud.Bin + "LocalPCCheckNewVersion_NEWVER.exe", "new checker");
                // The Cloud is disposed straight after this one run.
                using (var cloud = new Cloud())
                    cloud.Run("PrinterCountersCommands", "_LocalPCCheckNewVersion_");
                Assert.Equal("new checker", File.ReadAllText(checker));
                // The staged _NEWVER file replaces the checker and is then removed.
                Assert.False(File.Exists(Cloud.Bin + "LocalPCCheckNewVersion_NEWVER.exe"));
            }
            finally
            {
                File.WriteAllBytes(checker, original);
            }
        }
    }

    public class ServiceProgramTests
    {
        const string Service = "Printer Counters Local";

        [Fact]
        public void StartServiceEndsTheProductsProcessesAndStartsTheService()
        {
            using (var cloud = new Cloud())
            {
                // A copy of /bin/sleep named epsTasks, so it is found by name. It is started
                // through Cloud so Dispose ends it.
                string folder = Path.Combine(Path.GetTempPath(), "prod" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                File.Copy("/bin/sleep", Path.Combine(folder, "epsTasks"));
                Process product = cloud.Start(folder + "/epsTasks", "60");
                Cloud.Until(() => Process.GetProcessesByName("epsTasks").Length > 0, "product running");
                Cloud.SetService(Service, "Stopped");
                // The fake taskkill only records its arguments, so the product's exit below shows
                // that the program also ends the process another way.
                string taskkill = Cloud.FakeProgram("taskkill");

                cloud.Run("LocalPrinterCounterStartService", "");
                Assert.True(product.WaitForExit(10000));
                Assert.Equal("/F /IM epsTasks.exe", File.ReadAllText(taskkill).Trim());
                Assert.Equal("Running", Cloud.ServiceStatus(Service));
            }
        }

        [Fact]
        public void CheckNewVersionReplacesStagedFilesAndRestartsTheService()
        {
            using (var cloud = new Cloud())
            {
                Cloud.SaveSettings("U1", "D1", "C1", "K1");
                Cloud.SetService(Service, "Running");
                // The _NEWVER file must replace Tool.txt, and the old text must be moved into
                // backup-oldfiles.
                File.WriteAllText(Cloud.Bin + "Tool.txt", "old");
                File.WriteAllText(Cloud.Bin + "Tool_NEWVER.txt", "new");
                // Deleting the log means the check below sees only this run.
                File.Delete(Cloud.Bin + "Log/LocalPCCheckNewVersion.Log");

                cloud.Run("LocalPCCheckNewVersion", "");
                Assert.Equal("new", File.ReadAllText(Cloud.Bin + "Tool.txt"));
                Assert.Equal("old", File.ReadAllText(Cloud.Bin + "backup-oldfiles/Tool.txt"));
                Assert.False(File.Exists(Cloud.Bin + "Tool_NEWVER.txt"));
                string log = File.ReadAllText(Cloud.Bin + "Log/LocalPCCheckNewVersion.Log");
                Assert.Contains("Service stopped::" + Service, log);
                Assert.Equal("Running", Cloud.ServiceStatus(Service));
                // The checker also sends this client's details after the restart.
                cloud.WaitFor("GET /SetClientInfo?DealerKey=D1");
            }
        }

        [Fact]
        public void UsbDevicesAreListedFromTheSystem()
        {
            // A fake device folder, 1-1, with no serial or manufacturer file. DeviceID therefore
            // ends with the folder name, and the vendor 04b8 is upper-cased to 04B8.
            string folder = Path.Combine(Path.GetTempPath(), "usb" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder + "/1-1");
            File.WriteAllText(folder + "/1-1/idVendor", "04b8\n");
            File.WriteAllText(folder + "/1-1/idProduct", "0005\n");
            File.WriteAllText(folder + "/1-1/product", "Printer\n");
            Environment.SetEnvironmentVariable("USB_DEVICES_DIR", folder);
            USBInfo device = new UsbDAL().GetUsbDevices().Single();
            Assert.Equal("Printer", device.Name);
            Assert.Contains(device.Properties, p => p.StartsWith("DeviceID: USB\\VID_04B8&PID_0005"));
        }
    }
}
