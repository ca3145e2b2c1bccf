/*
 * Exercises the shared library through xUnit facts: the rotating log writer, the printer record
 * built from key=value lines, the scheduler's minutes-until-due calculation, the default settings
 * objects, and the data-access classes that persist settings, sites and printers. Several facts
 * write, read and delete the same fixed paths, Files.DbSettings and Files.DbPrinters. The assembly
 * attribute therefore turns off parallel runs, and each of those facts deletes or rewrites the
 * file it depends on before using it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using epsHelper;
using epsLog;
using galbeVex;
using lanmeNex;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrinterCounters.Tests
{
    public class LogTests
    {
        [Fact]
        public void WritesLinesAndCutsTheFileToItsLast100PastAThousand()
        {
            // A Guid-named folder keeps each run apart from older logs. Nothing here creates the
            // folder, so Log is expected to create it on the first write.
            string folder = Path.Combine(Path.GetTempPath(), "logtest" + Guid.NewGuid().ToString("N"));
            string file = folder + @"\t.log";
            // With IsDebug false, Debug-severity writes are dropped. Switching it on later lets
            // the same severity through, which the three asserts below check.
            var log = new Log("T", file) { IsDebug = false };
            log.Write(Severity.Info, "first");
            log.Write(Severity.Debug, "hidden");
            log.IsDebug = true;
            log.Write(Severity.Debug, "shown");
            string text = File.ReadAllText(Path.Combine(folder, "t.log"));
            Assert.Contains("first", text);
            Assert.DoesNotContain("hidden", text);
            Assert.Contains("shown", text);

            // Overwriting the file with 1000 numbered lines sets up the trim. After one more write
            // the file should hold 101 lines: the "History Cleared !!" header, records 902 to 1000
            // (99 lines) and the new "last" entry at index 100.
            File.WriteAllText(Path.Combine(folder, "t.log"), string.Concat(Enumerable.Range(1, 1000).Select(i => "record " + i + "\n")));
            log.Write("last");
            string[] lines = File.ReadAllLines(Path.Combine(folder, "t.log"));
            Assert.Equal(101, lines.Length);
            Assert.Contains("History Cleared !!", lines[0]);
            Assert.Equal("record 902", lines[1]);
            Assert.Contains("last", lines[100]);

            // A path with forward slashes and a subfolder that does not exist yet is expected to
            // work as well.
            new Log("T", folder + "/sub/s.log").Write("forward slashes");
            Assert.Contains("forward slashes", File.ReadAllText(folder + "/sub/s.log"));
        }
    }

    public class PrinterTests
    {
        /// <summary>
        /// Shared settings with two sites. The UID is later expected as "U1", the AuthKey "U 1"
        /// with its space removed, and the site key is expected to come from the first site, K1.
        /// </summary>
        static Settings Keys()
        {
            return new Settings { AuthKey = "U 1", DealerKey = "D1", CustomerKey = "C1", Sites = new[] { new Site("S") { SiteKey = "K1" }, new Site("T") { SiteKey = "K2" } } };
        }

        [Fact]
        public void IsBuiltFromInfoAndResultLines()
        {
            // Info lines: the MAC is expected uppercased with dashes, a duplicate Serial keeps the
            // first value S1, and "junk" without '=' is ignored. The quoted Status value splits on
            // "||" into Status "Online" and ErrorString "Ready to print".
            var printer = new Printer(new Log("T"), "aa:bb:cc:dd:ee:ff",
                new List<string> { "IPAddress=10.0.0.5", "Manufacturer=Acme", "Serial=S1", "Serial=S2", "junk" },
                new List<string> { "PageCount=1234", "Status=\"online=true||display=Ready to print\"" }, Keys(), PrinterType.USB);
            Assert.Equal("AA-BB-CC-DD-EE-FF", printer.MacAddress);
            Assert.Equal("10.0.0.5", printer.IPAddress);
            Assert.Equal("Acme ", printer.PrinterName);
            Assert.Equal("S1", printer.PrinterSerial);
            Assert.Equal(1234, printer.PageCount);
            Assert.Equal("Online", printer.Status);
            Assert.Equal("Ready to print", printer.ErrorString);
            Assert.Equal("U1", printer.UID);
            Assert.Equal("K1", printer.SiteKey);
            Assert.True(printer.IsUSB);
            Assert.Contains("\"PageCount\":1234", printer.ToJson());
            Assert.Contains("MacAddress: AA-BB-CC-DD-EE-FF", printer.ToString());
            // A printer filled by CopyObject must serialize to exactly the same JSON as its
            // source.
            var copy = new Printer();
            copy.CopyObject(printer);
            Assert.Equal(printer.ToJson(), copy.ToJson());
        }

        [Fact]
        public void StatusWithoutOnlinePartAndNoResultsKeepTheirDefaults()
        {
            // Without an "online=" part the status keeps both halves, with "||" turned into "$".
            // An unparsable PageCount gives 0, and null settings give an empty UID.
            var printer = new Printer(new Log("T"), "AA", null, new List<string> { "Status=a||b", "PageCount=x" }, null, PrinterType.USB);
            Assert.Equal("a$b", printer.Status);
            Assert.Equal(0, printer.PageCount);
            Assert.Equal("", printer.UID);
            var unqueried = new Printer(new Log("T"), "AA", null, null, Keys(), PrinterType.USB);
            // With no result lines at all, PageCount keeps -1, which tells an unqueried printer
            // apart from a count that failed to parse (0).
            Assert.Equal(-1, unqueried.PageCount);
        }

        [Fact]
        public void IsValidPrinterNamesTheFirstMissingFieldAndFillsTheRest()
        {
            // A USB printer with only a MAC passes validation. IsValidPrinter is expected to fill
            // the serial with the dashed MAC and the IP with the loopback address.
            var printer = new Printer(new Log("T"), "aabbccddeeff", null, null, Keys(), PrinterType.USB);
            Assert.Equal("OK", printer.IsValidPrinter());
            Assert.Equal("AA-BB-CC-DD-EE-FF", printer.PrinterSerial);
            Assert.Equal("127.0.0.1", printer.IPAddress);

            // Casting 1 gives a non-USB type, for which no IP is filled in, so the IP is reported
            // as missing.
            var network = new Printer(new Log("T"), "aabbccddeeff", null, null, Keys(), (PrinterType)1);
            Assert.Equal("Missing IPAddress", network.IsValidPrinter());
            // Each case below lacks one field: no settings leaves no UID, and a null MAC leaves no
            // serial to fall back on.
            var noKeys = new Printer(new Log("T"), "aabbccddeeff", null, null, null, PrinterType.USB);
            Assert.Equal("Missing UID", noKeys.IsValidPrinter());
            var nothing = new Printer(new Log("T"), null, null, null, Keys(), PrinterType.USB);
            Assert.Equal("Missing PrinterSerial", nothing.IsValidPrinter());
        }
    }

    public class SchedulerTests
    {
        [Fact]
        public void RunAfterGivesTheMinutesUntilEachTriggerIsDue()
        {
            // A scheduler with no trigger is due now (0). An hourly task last run 20 minutes ago
            // gives 60 - 20 = 40, with the range allowing clock drift. The two other overloads are
            // expected due at once, a weekly time on tomorrow's day name gives 1440, and an
            // unknown trigger value gives int.MaxValue.
            Assert.Equal(0, new Scheduler("a", "x", null).RunAfter());
            var hourly = new Scheduler("h", "x", null, 60) { LastRun = DateTime.Now.AddMinutes(-20).ToString(Validator.DateTimeDigitFormat) };
            Assert.InRange(hourly.RunAfter(), 39, 41);
            Assert.Equal(0, new Scheduler("m", "x", null, 60, true).RunAfter());
            Assert.Equal(0, new Scheduler("d", "x", null, 0, "00:00").RunAfter());
            string otherDay = DateTime.Now.AddDays(1).ToString("ddd");
            Assert.Equal(1440, new Scheduler("w", "x", null, "10:00", otherDay).RunAfter());
            Assert.Equal(int.MaxValue, new Scheduler { RunTrigger = (Trigger)99 }.RunAfter());
        }

        [Fact]
        public void AnUnreadableLastRunIsReportedAsARunAfterError()
        {
            // A LastRun that does not match DateTimeDigitFormat surfaces as a plain Exception with
            // a fixed message, not as a parse exception.
            var bad = new Scheduler("h", "x", null, 60) { LastRun = "yesterday" };
            Assert.Equal("RunAfter() Error", Assert.Throws<Exception>(() => bad.RunAfter()).Message);
        }
    }

    public class SettingsTests
    {
        [Fact]
        public void InitFillsFourTasksAndTurnsTheProxyOff()
        {
            // Init is expected to fill one task per TaskTypeEnum index, 4 in all. The Listener
            // task points at Files.ExeListener with the argument "Listener", and the Alive task
            // runs minutely.
            var settings = new Settings();
            settings.Init();
            Assert.Equal(4, settings.SchedulerTasks.Length);
            Assert.Equal(Files.ExeListener, settings.SchedulerTasks[(int)TaskTypeEnum.Listener].ExePath);
            Assert.Equal("Listener", settings.SchedulerTasks[(int)TaskTypeEnum.Listener].Arguments);
            Assert.Equal(Trigger.MINUTLY, settings.SchedulerTasks[(int)TaskTypeEnum.Alive].RunTrigger);
            Assert.False(settings.ProxySettings.UseProxy);
            Assert.Contains("\"ElapseServiceEvery\":10000", settings.ToString());

            // DeviceInfo joins the Manufacturer and Serial values with a space and ignores other
            // keys. A Range built from one address spans .1 to .254 with the same first three
            // octets.
            var device = new DeviceInfo(new List<string> { "Manufacturer=Acme", "Serial=S1", "Other=x" });
            Assert.Equal("Acme S1", device.ToString());
            var range = new Range("192.168.5.17");
            Assert.Equal("192.168.5.1", range.FromIP);
            Assert.Equal("192.168.5.254", range.ToIP);
        }
    }

    public class SettingsDALTests
    {
        [Fact]
        public void CreatesTheDefaultSettingsFileAndStampsLastRunsInTheRegistry()
        {
            // With the settings file deleted, GetSettings builds defaults: one site named after
            // the machine, community "Public", a range starting at .1, and email off.
            File.Delete(Files.DbSettings);
            var dal = new SettingsDAL(new Log("T"));
            Settings settings = dal.GetSettings();
            Assert.Single(settings.Sites);
            Assert.Equal(Environment.MachineName, settings.Sites[0].Name);
            Assert.Equal("Public", settings.Sites[0].Community);
            Assert.EndsWith(".1", settings.Sites[0].RangesList[0].FromIP);
            Assert.False(settings.EmailSettings.UseEmail);

            // Saved sites are found by key. An unknown key gives null rather than an exception.
            settings.Sites = new[] { settings.Sites[0], new Site("Second") { SiteKey = "K2" } };
            Assert.True(dal.Save(settings));
            Assert.Equal("Second", dal.GetSite("K2").Name);
            Assert.Null(dal.GetSite("none"));
            Assert.Equal(2, dal.GetAllSites().Length);

            // Updating the sender with UpdateSender stamps the Alive task's LastRun, which is read
            // back here and must be within two minutes of now. An unknown exe returns false.
            Assert.True(dal.UpdateLastRun(Files.ExeSender, Arguments.UpdateSender));
            Scheduler alive = dal.GetSettings(true).SchedulerTasks[(int)TaskTypeEnum.Alive];
            Assert.InRange((DateTime.Now - DateTime.ParseExact(alive.LastRun, Validator.DateTimeDigitFormat, null)).TotalMinutes, 0, 2);
            Assert.False(dal.UpdateLastRun("unknown.exe", Arguments.NULL));

            // Even with the Listener task's Arguments nulled and saved, the update for that exe is
            // still expected to succeed.
            settings = dal.GetSettings();
            settings.SchedulerTasks[(int)TaskTypeEnum.Listener].Arguments = null;
            dal.Save(settings);
            Assert.True(dal.UpdateLastRun(Files.ExeListener, Arguments.Listener));
        }

        [Fact]
        public void AFileWithoutSitesGivesNoSettings()
        {
            // A file whose Sites array is empty yields null settings. The file is deleted
            // afterwards so later facts start from defaults.
            File.WriteAllText(Files.DbSettings, "{\"Sites\":[]}");
            Assert.Null(new SettingsDAL(new Log("T")).GetSettings());
            File.Delete(Files.DbSettings);
        }
    }

    public class MachineDALTests
    {
        [Fact]
        public void GivesThisMachinesNameMacAndAddress()
        {
            // The machine MAC is expected as 12 uppercase hex digits with no separators, unlike
            // the dashed form used for printers.
            Assert.Equal(Environment.MachineName.Trim(), MachineDAL.MachineName);
            Assert.Matches("^[0-9A-F]{12}$", MachineDAL.MacAddress);
            Assert.Matches(@"^\d+\.\d+\.\d+\.\d+$", MachineDAL.IpAddress);
        }
    }

    public class PrintersDALTests
    {
        [Fact]
        public void SavesEncryptedAndKeepsPrinters()
        {
            var dal = new PrintersDAL(new Log("T"));
            // The file on disk must not contain the MAC in plain text, yet GetPrinters returns it
            // formatted, so reading reverses what saving did.
            var printers = new[] { new Printer(new Log("T"), "10.0.0.5", "aabbccddeeff") };
            Assert.True(dal.SavePrinters(printers, 3));
            Assert.DoesNotContain("AA-BB", File.ReadAllText(Files.DbPrinters));
            Assert.Equal("AA-BB-CC-DD-EE-FF", dal.GetPrinters()[0].MacAddress);

            // KeepPrinters moves the current list aside: GetPrinters is null afterwards while the
            // kept list holds the printer, until DelPrintersKept clears it.
            dal.KeepPrinters();
            Assert.Null(dal.GetPrinters());
            Assert.Equal("10.0.0.5", dal.GetPrintersKept()[0].IPAddress);
            dal.DelPrintersKept();
            Assert.Null(dal.GetPrintersKept());
        }

        [Fact]
        public void AnUnreadablePrintersFileGivesNull()
        {
            // Content that cannot be read back gives null instead of an exception, and the file is
            // removed afterwards.
            File.WriteAllText(Files.DbPrinters, "not encrypted");
            Assert.Null(new PrintersDAL(new Log("T")).GetPrinters());
            File.Delete(Files.DbPrinters);
        }
    }
}
