/*
 * Runs the listener programs against the Cloud test helper. Each scenario saves settings with
 * chosen keys and replaces helper programs with fakes through Cloud.FakeProgram. It then starts a
 * program, waits for the request lines Cloud records, and pushes data changes with Put to check
 * the program's reaction through requests, log text or files the fakes write. One fact calls
 * ListenChanges.OnNext directly with FirebaseEvent values instead of starting a process.
 */
using System;
using System.IO;
using epsHelper;
using epsLog;
using Firebase.Streaming;
using Xunit;

namespace PrinterCounters.Tests
{
    public class EpsListenerTests
    {
        [Fact]
        public void ARefreshOfEitherSiteRunsTheSenderAndPrinterInfo()
        {
            using (var cloud = new Cloud())
            {
                // Two site keys are saved, so one RefreshPrinter subscription is expected per key,
                // K1 and K2.
                Cloud.SaveSettings("U1", "D1", "C1", "K1", "K2");
                string prnInfo = Cloud.FakeProgram("epsPrnInfo");
                // Deleting the log first means the later Cloud.Log check sees only this run's
                // text.
                File.Delete(Files.LogListener.Replace('\\', '/'));
                cloud.Start("epsListener", "");
                cloud.WaitFor("GET /RefreshPrinter/K1.json");
                cloud.WaitFor("GET /RefreshPrinter/K2.json");

                // A "true" under K2 is expected to report the start for that MAC and run the fake
                // epsPrnInfo, which shows up as the file it writes.
                cloud.Put("RefreshPrinter/K2/AA-BB-CC-DD-EE-FF", "true");
                cloud.WaitFor("GET /RefreshPrinterStarted?MacAddress=AA-BB-CC-DD-EE-FF");
                Cloud.Until(() => File.Exists(prnInfo), "epsPrnInfo ran");

                // A "false" under K1 is expected to log the deletion message and must not send a
                // RefreshPrinterStarted for that MAC.
                cloud.Put("RefreshPrinter/K1/AA-BB-CC-DD-EE-01", "false");
                Cloud.Until(() => Cloud.Log("epsListener").Contains("RefreshPrinter.[DELETE] ::: All Printers was DELETED"), "false logged");
                Assert.DoesNotContain(cloud.Lines, l => l.Contains("MacAddress=AA-BB-CC-DD-EE-01"));
            }
        }

        [Fact]
        public void AVersionKeyOnUpdateClientRunsTheUpdater()
        {
            string updater = Cloud.FakeProgram("epsUpdater");
            // The VersionKey value is expected to reach the fake updater, which writes what it
            // received to its file, so "v7" is read back.
            var listener = new epsListener.ListenChanges<string> { log = new Log("Test"), TableName = "UpdateClient" };
            listener.OnNext(new FirebaseEvent<string>("VersionKey", "v7", FirebaseEventType.InsertOrUpdate));
            Cloud.Until(() => File.Exists(updater), "epsUpdater ran");
            Assert.Equal("v7", File.ReadAllText(updater).Trim());

            // Delete events under both tables are only required not to throw. Nothing is asserted
            // for them.
            listener.OnNext(new FirebaseEvent<string>("VersionKey", null, FirebaseEventType.Delete));
            listener.TableName = "ClientRestart";
            listener.OnNext(new FirebaseEvent<string>("VersionKey", null, FirebaseEventType.Delete));
        }

        [Fact]
        public void WithoutSitesNothingIsSubscribed()
        {
            using (var cloud = new Cloud())
            {
                // With no site keys the listener logs "Settings is Null" and makes no
                // RefreshPrinter request.
                Cloud.SaveSettings("U1", "D1", "C1");
                File.Delete(Files.LogListener.Replace('\\', '/'));
                cloud.Run("epsListener", "");
                Assert.Contains("Settings is Null", Cloud.Log("epsListener"));
                Assert.DoesNotContain(cloud.Lines, l => l.Contains("RefreshPrinter"));
            }
        }
    }

    public class UpdateListenerTests
    {
        [Fact]
        public void SignalsReadsUpdatesAndAnswersTheLivenessCheck()
        {
            using (var cloud = new Cloud())
            {
                Cloud.SaveSettings("U1", "D1", "C1", "K1");
                Cloud.FakeProgram("LocalPrinterCountersUpdater");
                cloud.Start("LocalPrinterCUpdateListener", "");
                // Startup is expected to register the client, signal, subscribe to UpdateClient
                // and run the alive check and uncheck, in that order.
                cloud.WaitFor("GET /SetClientInfo?DealerKey=D1&CustomerKey=C1&SiteKey=K1");
                cloud.WaitFor("GET /SetSignal?DealerKey=D1&CustomerKey=C1&SiteKey=K1");
                cloud.WaitFor("GET /UpdateClient/K1.json");
                cloud.WaitFor("GET /CheckServerAlive?SiteKey=K1");
                cloud.WaitFor("GET /UncheckServerAlive?SiteKey=K1");

                // A ReadSignal of "true" triggers a second SetSignal, and a UsbVersionKey asks to
                // download that version for the site.
                cloud.Put("UpdateClient/K1/ReadSignal", "\"true\"");
                Cloud.Until(() => Array.FindAll(cloud.Lines, l => l.StartsWith("GET /SetSignal")).Length == 2, "second SetSignal");
                cloud.Put("UpdateClient/K1/UsbVersionKey", "\"v5\"");
                cloud.WaitFor("GET /DownloadClientVersion?VersionKey=v5&SiteKey=K1");
            }
        }

        [Fact]
        public void AMissingSiteKeyIsFetchedBeforeListening()
        {
            using (var cloud = new Cloud())
            {
                // With empty dealer, customer and site keys, the listener is expected to call
                // CreateSite first and then listen under the returned "SK-" key.
                Cloud.SaveSettings("U1", "", "", "");
                cloud.Start("LocalPrinterCUpdateListener", "");
                cloud.WaitFor("GET /CreateSite?");
                cloud.WaitFor("GET /UpdateClient/SK-");
            }
        }
    }

    public class StartServiceListenerTests
    {
        [Fact]
        public void ARestartStatusRestartsTheService()
        {
            using (var cloud = new Cloud())
            {
                Cloud.SaveSettings("U1", "D1", "C1", "K1");
                // The service starts Stopped. The listener reports Running at startup but the
                // service stays Stopped, and only a "Restart" status reports InProgress and brings
                // it to Running.
                Cloud.SetService("Printer Counters Local", "Stopped");
                File.Delete(Cloud.Bin + "Log/LocalStartServiceListener.log");
                cloud.Start("LocalStartServiceListener", "");
                cloud.WaitFor("GET /ClientRestart?SiteKey=K1&Status=Running");
                cloud.WaitFor("GET /ClientRestart/Restarter/K1.json");
                cloud.WaitFor("GET /ClientAlive?SiteKey=K1");
                Cloud.Until(() => Cloud.Log("LocalStartServiceListener").Contains("Service Running!!!"), "Running logged");
                Assert.Equal("Stopped", Cloud.ServiceStatus("Printer Counters Local"));

                cloud.Put("ClientRestart/Restarter/K1/Status", "\"Restart\"");
                cloud.WaitFor("GET /ClientRestart?SiteKey=K1&Status=InProgress");
                Cloud.Until(() => Cloud.ServiceStatus("Printer Counters Local") == "Running", "service Running");
            }
        }
    }
}
