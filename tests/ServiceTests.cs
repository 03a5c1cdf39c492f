/*
 * Runs the built service end to end against the programs in stubs/ and checks the hosted network
 * state, the log entries and the status reports it prints. Each test object gets a fresh temporary
 * folder, which holds the event log, the lock file and the netsh state, and Dispose deletes it.
 * Start gives every child process the same environment, built from that folder and netshOnPath.
 * RunService drives a run under mono-service, and PowerEvents.exe delivers power events through
 * stdin. Log, Reports and Netsh read the results.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace WiFiAPService.Tests
{
    /// <summary>
    /// Runs the built service as a user would, with the stand-ins in stubs/, each test in its own
    /// temporary folder, and reads its log entries and status reports
    /// </summary>
    public class ServiceTests : IDisposable
    {
        static readonly string Root = FindRoot(AppContext.BaseDirectory);
        static readonly string Stubs = Path.Combine(Root, "stubs");
        static readonly string ServiceExe = Path.Combine(Root, "src/bin/Debug/net48/WiFiAPService.exe");
        static readonly string PowerEventsExe = Path.Combine(Stubs, "PowerEvents/bin/Debug/net48/PowerEvents.exe");

        readonly string dir = Directory.CreateTempSubdirectory("wifiap-test").FullName;
        bool netshOnPath = true;

        static string FindRoot(string path)
        {
            // Walks up one parent at a time until a folder holds stubs/netsh.exe. TrimEnd matters
            // because BaseDirectory ends in '/', and GetDirectoryName of "a/b/" would return "a/b"
            // again.
            return File.Exists(Path.Combine(path, "stubs/netsh.exe")) ? path : FindRoot(Path.GetDirectoryName(path.TrimEnd('/')));
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        Process Start(string file, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments);
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            // The stubs folder comes first so that netsh resolves to it. With netshOnPath false,
            // only system folders remain and netsh cannot be found.
            info.Environment["PATH"] = (netshOnPath ? Stubs + ":" : "") + "/usr/bin:/bin";
            info.Environment["LD_LIBRARY_PATH"] = Stubs;
            // Mono's local event log type writes each entry as a file under this folder, which is
            // what Log reads.
            info.Environment["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(dir, "log");
            // Keeps the hosted network state per test, so a disallow set in one test does not leak
            // into another.
            info.Environment["NETSH_STATE_DIR"] = Path.Combine(dir, "wlan");
            return Process.Start(info);
        }

        string Netsh(string arguments)
        {
            using (Process p = Start(Path.Combine(Stubs, "netsh.exe"), arguments))
            {
                return p.StandardOutput.ReadToEnd();
            }
        }

        /// <summary>
        /// The log entries in the order they were written, each as its file's text
        /// </summary>
        string[] Log()
        {
            string folder = Path.Combine(dir, "log/WiFiAPLog");
            // Sorts numerically, so 10.log follows 9.log rather than 1.log. A missing folder means
            // nothing was logged yet, and gives an empty array.
            return !Directory.Exists(folder) ? new string[0] : Directory.GetFiles(folder, "*.log")
                .OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f)))
                .Select(File.ReadAllText).ToArray();
        }

        static void WaitFor(Func<bool> done)
        {
            // Polls at most 600 times at 100 ms, about 60 seconds, then asserts one final check.
            for (int i = 0; i < 600 && !done(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(done());
        }

        static string[] Reports(string output)
        {
            // Example: "SetServiceStatus: RUNNING controls=0x41 win32exit=0 specificexit=0"
            // becomes "RUNNING controls=0x41 win32exit=0 specificexit=0".
            return output.Split('\n').Where(l => l.StartsWith("SetServiceStatus: "))
                .Select(l => l.Substring("SetServiceStatus: ".Length)).ToArray();
        }

        /// <summary>
        /// Whether the process has its own handler for SIGTERM, which mono-service sets only once
        /// OnStart has returned
        /// </summary>
        static bool CatchesSigterm(Process process)
        {
            // SigCgt is a hex mask where bit n-1 marks signal n as caught. SIGTERM is 15, hence
            // bit 14.
            string mask = File.ReadLines("/proc/" + process.Id + "/status").First(l => l.StartsWith("SigCgt:")).Substring(7);
            return (Convert.ToUInt64(mask.Trim(), 16) & (1UL << 14)) != 0;
        }

        /// <summary>
        /// Starts the service under mono-service, waits until it has started, runs whileRunning,
        /// then stops it with SIGTERM to the pid in its lock file; a service whose start failed
        /// must end by itself
        /// </summary>
        /// <returns>The status reports</returns>
        string[] RunService(Action whileRunning = null)
        {
            string lockFile = Path.Combine(dir, "lock");
            using (Process service = Start("mono-service", "--no-daemon -l:" + lockFile + " " + ServiceExe))
            {
                // Reading starts before waiting so the pipe keeps draining and the service never
                // blocks on a full output buffer.
                var output = service.StandardOutput.ReadToEndAsync();
                WaitFor(() => service.HasExited || CatchesSigterm(service));
                if (!service.HasExited)
                {
                    whileRunning?.Invoke();
                    // kill sends SIGTERM by default. This is skipped when the service already
                    // exited from a failed start.
                    Process.Start("kill", File.ReadAllText(lockFile).Trim()).WaitForExit();
                }
                Assert.True(service.WaitForExit(60000));
                return Reports(output.Result);
            }
        }

        [Fact]
        public void StartThenStopRunsTheHostedNetwork()
        {
            string[] reports = RunService(() => Assert.Contains("Status : Started", Netsh("wlan show hostednetwork")));

            Assert.Contains("Status : Not started", Netsh("wlan show hostednetwork"));
            // 0x41 is SERVICE_ACCEPT_STOP 0x1 plus SERVICE_ACCEPT_POWEREVENT 0x40.
            Assert.Equal(new[] { "START_PENDING", "RUNNING", "STOP_PENDING", "STOPPED" }.Select(s => s + " controls=0x41 win32exit=0 specificexit=0"), reports);
            string[] log = Log();
            // Entry files end in a NUL character, so EndsWith needs the trailing \0.
            int started = Array.FindIndex(log, e => e.EndsWith("Network started successfully.\0"));
            Assert.True(started >= 0 && started < Array.FindIndex(log, e => e.EndsWith("Network stopped successfully.\0")));
        }

        [Fact]
        public void StartRefusedByNetshIsLoggedAsErrorAndReportedStopped()
        {
            Netsh("wlan set hostednetwork mode=disallow");

            string[] reports = RunService();

            // A refused start ends with 1066, ERROR_SERVICE_SPECIFIC_ERROR, and the
            // service-specific code 1.
            Assert.Equal(new[] { "START_PENDING controls=0x41 win32exit=0 specificexit=0", "STOPPED controls=0x41 win32exit=1066 specificexit=1" }, reports);
            Assert.Contains(Log(), e => e.Contains("EntryType: 1") && e.Contains("Failed to start network.\n\nBad exit code from netsh.")
                && e.Contains("The hosted network couldn't be started."));
        }

        [Fact]
        public void StartWithoutNetshLogsTheCallError()
        {
            netshOnPath = false;

            RunService();

            // EntryType 1 is Error.
            Assert.Contains(Log(), e => e.Contains("EntryType: 1") && e.Contains("Failed to start network.\n\nAn error occured while calling netsh.exe."));
        }

        [Fact]
        public void StopRefusedByNetshIsLoggedAsInformation()
        {
            // Disallowing while the service runs makes the later stop fail in netsh.
            string[] reports = RunService(() => Netsh("wlan set hostednetwork mode=disallow"));

            Assert.Equal("STOPPED controls=0x41 win32exit=1066 specificexit=1", reports.Last());
            // EntryType 4 is Information, so a failed stop is not logged as an error.
            Assert.Contains(Log(), e => e.Contains("EntryType: 4") && e.Contains("Failed to stop network.\n\nBad exit code from netsh.exe."));
        }

        [Fact]
        public void ResumeFromSleepRestartsTheHostedNetwork()
        {
            using (Process host = Start("mono", PowerEventsExe + " " + ServiceExe))
            {
                WaitFor(() => Log().Any(e => e.Contains("Network started successfully.")));
                // Stopping the network behind the service's back shows that the resume itself
                // restarts it.
                Netsh("wlan stop hostednetwork");
                host.StandardInput.WriteLine("ResumeSuspend");
                string output = "", line;
                // Reads up to the power event's answer line, or end of output, so the restart has
                // finished before the network is checked.
                do
                {
                    line = host.StandardOutput.ReadLine();
                    output += line + "\n";
                } while (line != null && !line.StartsWith("OnPowerEvent("));
                Assert.Contains("OnPowerEvent(ResumeSuspend): True", output);
                Assert.Contains("Status : Started", Netsh("wlan show hostednetwork"));
                host.StandardInput.Write("Suspend\nstop\n");
                output += host.StandardOutput.ReadToEnd();

                Assert.Contains("OnPowerEvent(Suspend): True", output);
                // The second START_PENDING and RUNNING pair comes from the restart on
                // ResumeSuspend.
                Assert.Equal(new[] { "START_PENDING", "RUNNING", "START_PENDING", "RUNNING", "STOP_PENDING", "STOPPED" },
                    Reports(output).Select(r => r.Split(' ')[0]));
                Assert.Contains(Log(), e => e.EndsWith("Woke from sleep.  Restarting network.\0"));
            }
        }
    }
}
