/*
 * Integration tests that run the built watcher under mono in a fresh temporary directory and check
 * its log file and /proc to confirm that it starts, watches and restarts MinerHelper.exe
 * processes. Run copies the built MinerHelper program into that directory, launches processes
 * there and records their PIDs. WaitFor and WaitForPid poll the log for up to 20 seconds. Dispose
 * ends the watcher first, then every recorded or logged PID still alive, and waits for those to
 * leave /proc before deleting the directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: System.Runtime.Versioning.SupportedOSPlatform("linux")]

namespace MinerHelper.watcher.Tests
{
    // The built watcher under mono, in a fresh working directory that holds a copy of the MinerHelper.exe stand-in.
    sealed class Run : IDisposable
    {
        /// <summary>
        /// Goes four levels up from the test binaries' directory, to the folder that holds both
        /// stubs and src.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        readonly string dir = Directory.CreateTempSubdirectory("watcher").FullName;
        /// <summary>
        /// PIDs of processes launched here; Dispose adds the PIDs found in the log so that it can
        /// end them all.
        /// </summary>
        readonly HashSet<int> started = new();
        Process? watcher;

        public Run()
        {
            foreach (var file in Directory.GetFiles(Path.Combine(Root, "stubs/MinerHelper/bin/Debug/net10.0")))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        }

        public string StandIn => Path.Combine(dir, "MinerHelper.exe");

        public string Log
        {
            get
            {
                try { return File.ReadAllText(Path.Combine(dir, "logs/watchlog.txt")); }
                catch (IOException) { return ""; }
            }
        }

        Process Start(string file, string arguments)
        {
            // Redirecting standard output keeps the children's output out of the test run's
            // console.
            var process = Process.Start(new ProcessStartInfo(file, arguments) { WorkingDirectory = dir, RedirectStandardOutput = true })!;
            started.Add(process.Id);
            return process;
        }

        public int StartInstance() => Start(StandIn, "--start").Id;

        public void StartWatcher() => watcher = Start("mono", Path.Combine(Root, "src/bin/Debug/net48/MinerHelper.watcher.exe"));

        static bool Within(Func<bool> done)
        {
            // The condition is checked before each 200 ms sleep, so a condition that is already
            // true returns at once.
            for (var clock = Stopwatch.StartNew(); clock.Elapsed < TimeSpan.FromSeconds(20); Thread.Sleep(200))
                if (done()) return true;
            return false;
        }

        public Match WaitFor(string pattern, int count = 1)
        {
            MatchCollection matches = null!;
            // Returns the count-th occurrence from the last poll: count 2 gives matches[1], the
            // second match.
            if (Within(() => (matches = Regex.Matches(Log, pattern)).Count >= count)) return matches[count - 1];
            throw new TimeoutException("No " + pattern + " in the log:\n" + Log);
        }

        /// <summary>
        /// The pattern's first capture group must be the digits of a PID.
        /// </summary>
        public int WaitForPid(string pattern) => int.Parse(WaitFor(pattern).Groups[1].Value);

        // A running process of the stand-in, neither ended nor a zombie.
        public static bool Alive(int pid)
        {
            // The stat line reads "pid (comm) state"; state Z is a zombie and X is dead, and the
            // name check rejects a reused PID that belongs to another program.
            try { return Regex.IsMatch(File.ReadAllText($"/proc/{pid}/stat"), @"^\d+ \(MinerHelper\.exe\) [^ZX]"); }
            catch (IOException) { return false; }
        }

        public static void Kill(int pid) => Process.GetProcessById(pid).Kill();

        public void Dispose()
        {
            // The watcher is ended first, so it cannot restart the instances that are killed
            // below.
            watcher?.Kill();
            watcher?.WaitForExit();
            // PIDs the watcher started itself are known only from the "#digits" entries in its
            // log.
            foreach (Match pid in Regex.Matches(Log, @"#(\d+)"))
                started.Add(int.Parse(pid.Groups[1].Value));
            // Only live ones are killed, since GetProcessById throws for a process that is no
            // longer running.
            var killed = started.Where(Alive).ToList();
            killed.ForEach(Kill);
            // Instances that outlived their watcher are reaped by the system; until then the next watcher would count them.
            Within(() => !killed.Exists(pid => Directory.Exists($"/proc/{pid}")));
            Directory.Delete(dir, true);
        }
    }

    public class WatcherTests
    {
        [Fact]
        public void StartsMinerHelperWhenNoneRuns()
        {
            using var run = new Run();
            run.StartWatcher();
            int pid = run.WaitForPid(@"Démarrage du processus #(\d+)");
            Assert.Contains("Aucun processus trouvé", run.Log);
            Assert.True(Run.Alive(pid));
            // cmdline is NUL-separated; index 1 is the first argument after the program path.
            Assert.Equal("--start", File.ReadAllText($"/proc/{pid}/cmdline").Split('\0')[1]);
        }

        [Fact]
        public void WatchesRunningInstancesWithoutRestartingThem()
        {
            using var run = new Run();
            int first = run.StartInstance(), second = run.StartInstance();
            run.StartWatcher();
            run.WaitFor("Nombre de processus détectés: 2");
            // Gives the watcher time to log a restart attempt if it wrongly made one.
            Thread.Sleep(5000);
            Assert.Contains($"La surveillance du processus #{first} démarre", run.Log);
            Assert.Contains($"La surveillance du processus #{second} démarre", run.Log);
            Assert.DoesNotContain("Tentative de redémarrage", run.Log);
        }

        [Fact]
        public void RestartsAnEndedInstance()
        {
            using var run = new Run();
            int ended = run.StartInstance(), kept = run.StartInstance();
            run.StartWatcher();
            run.WaitFor("Nombre de processus détectés: 2");
            Run.Kill(ended);
            int restarted = run.WaitForPid(@"Process redémarrer nouveau PID: #(\d+)");
            // The trailing newline stops #12 from matching inside #123.
            Assert.Contains($"Process #{ended}\n", run.Log);
            Assert.DoesNotContain($"Process #{kept}\n", run.Log);
            Assert.True(Run.Alive(restarted));
            Assert.True(Run.Alive(kept));
        }

        [Fact]
        public void RetriesARestartThatFailsUntilItWorks()
        {
            using var run = new Run();
            run.StartWatcher();
            int pid = run.WaitForPid(@"Démarrage du processus #(\d+)");
            var mode = File.GetUnixFileMode(run.StandIn);
            // Without execute permission every start fails, so the watcher must log at least two
            // attempts.
            File.SetUnixFileMode(run.StandIn, UnixFileMode.UserRead);
            Run.Kill(pid);
            run.WaitFor("Tentative de redémarrage du processus", 2);
            Assert.DoesNotContain("Process redémarrer", run.Log);
            // Restoring the mode lets the next retry succeed.
            File.SetUnixFileMode(run.StandIn, mode);
            Assert.True(Run.Alive(run.WaitForPid(@"Process redémarrer nouveau PID: #(\d+)")));
        }
    }
}
