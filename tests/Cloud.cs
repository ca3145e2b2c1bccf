using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using epsHelper;
using epsLog;
using galbeVex;
using lanmeNex;

namespace PrinterCounters.Tests
{
    /// <summary>
    /// CloudServer on a free loopback port, PRINTER_COUNTERS_SERVER pointing at it, and the
    /// programs run as processes from the output folder; Dispose ends every process started here,
    /// with the processes they started, by id.
    /// </summary>
    public class Cloud : IDisposable
    {
        /// <summary>
        /// The base directory with exactly one trailing slash, so names can be appended to it
        /// directly.
        /// </summary>
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";
        /// <summary>
        /// Filled by the server's output callback on another thread, so every read and write of
        /// this list locks it.
        /// </summary>
        readonly List<string> lines = new List<string>();
        readonly List<Process> started = new List<Process>();
        public string Url;

        public Cloud()
        {
            // Port 0 makes the system pick a free port. The probe is stopped at once so
            // CloudServer can bind that port itself.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port + "/";
            // Set on this test process, so every program started afterwards inherits the address.
            Environment.SetEnvironmentVariable("PRINTER_COUNTERS_SERVER", Url);
            Process server = Start("CloudServer", port.ToString(), true);
            // The handler must be attached before BeginOutputReadLine. A null Data marks the end
            // of the stream and is not stored.
            server.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            server.BeginOutputReadLine();
            // Blocks for up to 40 s until the server prints its ready line, so no test sends
            // requests before the server listens.
            WaitFor("Listening on");
        }

        public Process Start(string name, string args, bool redirect = false)
        {
            // Rooted names run as given; other names run as Bin + name + ".exe". Output is
            // captured only when asked; otherwise the child writes to the test's own console.
            var info = new ProcessStartInfo(Path.IsPathRooted(name) ? name : Bin + name + ".exe", args) { UseShellExecute = false, RedirectStandardOutput = redirect };
            Process process = Process.Start(info);
            started.Add(process);
            return process;
        }

        public void Run(string name, string args)
        {
            Process process = Start(name, args);
            // On timeout the process stays in started, so Dispose still ends it.
            if (!process.WaitForExit(60000))
                throw new TimeoutException(name + " " + args);
        }

        public string[] Lines
        {
            get { lock (lines) return lines.ToArray(); }
        }

        /// <summary>
        /// The first line the server printed that holds every part, waiting up to 40 s for it.
        /// </summary>
        public string WaitFor(params string[] parts)
        {
            string line = null;
            // Each poll takes a fresh snapshot and stores the match through the assignment inside
            // the lambda. Because the first match wins, a request that was already logged
            // satisfies a later wait too.
            Until(() => (line = Lines.FirstOrDefault(l => parts.All(l.Contains))) != null, string.Join(" ", parts));
            return line;
        }

        public static void Until(Func<bool> condition, string what)
        {
            // The condition is checked before each 200 ms sleep, so a condition that is already
            // true returns without any delay. TimeoutException is thrown once more than 40 s have
            // passed.
            for (var watch = Stopwatch.StartNew(); !condition(); Thread.Sleep(200))
                if (watch.Elapsed.TotalSeconds > 40)
                    throw new TimeoutException(what);
        }

        public void Put(string path, string json)
        {
            using (var client = new WebClient())
                client.UploadString(Url + path + ".json", "PUT", json);
        }

        /// <summary>
        /// Saves a settings file with the given keys and one site for each site key.
        /// </summary>
        public static Settings SaveSettings(string authKey, string dealerKey, string customerKey, params string[] siteKeys)
        {
            // Deleting the file first means the settings read back do not start from one left by
            // an earlier test.
            File.Delete(Files.DbSettings);
            var dal = new SettingsDAL(new Log("Test"));
            Settings settings = dal.GetSettings();
            settings.AuthKey = authKey;
            settings.DealerKey = dealerKey;
            settings.CustomerKey = customerKey;
            // Every site is named after this machine.
            settings.Sites = siteKeys.Select(key => new Site(Environment.MachineName) { SiteKey = key }).ToArray();
            dal.Save(settings);
            return settings;
        }

        /// <summary>
        /// An executable script under a program's name in the output folder that writes its
        /// arguments to &lt;name&gt;.ran.
        /// </summary>
        public static string FakeProgram(string name)
        {
            string ran = Bin + name + ".ran";
            File.Delete(ran);
            // A shell script that writes all its arguments on one line to the .ran file. The test
            // waits for that file to know the program ran.
            File.WriteAllText(Bin + name + ".exe", "#!/bin/sh\necho \"$@\" > '" + ran + "'\n");
            // Without the execute bit, Process.Start could not run the script.
            Process.Start("chmod", "+x '" + Bin + name + ".exe'").WaitForExit();
            return ran;
        }

        public static string ServiceStatus(string name)
        {
            string file = Bin + "Services/" + name + ".status";
            return File.Exists(file) ? File.ReadAllText(file).Trim() : "Stopped";
        }

        public static void SetService(string name, string status)
        {
            Directory.CreateDirectory(Bin + "Services");
            File.WriteAllText(Bin + "Services/" + name + ".status", status);
        }

        public static string Log(string name)
        {
            string file = Bin + "Log/" + name + ".log";
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        public void Dispose()
        {
            foreach (Process process in started)
                End(process.Id);
        }

        static void End(int id)
        {
            // In /proc/<pid>/stat the fields after the command name's closing parenthesis are the
            // state, then the parent id. For "1234 (sh) S 1200 …", Substring gives "S 1200 …" and
            // [1] is "1200". Children are ended recursively before the parent.
            foreach (string stat in Directory.GetDirectories("/proc").Where(d => char.IsDigit(Path.GetFileName(d)[0])).Select(d => d + "/stat"))
            {
                try
                {
                    // A process can exit between the directory listing and this read; the
                    // IOException from that is ignored.
                    string text = File.ReadAllText(stat);
                    if (text.Substring(text.LastIndexOf(')') + 2).Split(' ')[1] == id.ToString())
                        End(int.Parse(Path.GetFileName(Path.GetDirectoryName(stat))));
                }
                catch (IOException) { }
            }
            // Kill failures, for example a process that has already exited, are ignored.
            try { Process.GetProcessById(id).Kill(); } catch (Exception) { }
        }
    }
}
