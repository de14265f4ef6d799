namespace Omron.Evtarel.ErrorReporting.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;

    using Microsoft.Win32;

    using Xunit;

    /// <summary>
    /// Each test starts from an empty Mono registry, event log and application data folder, all
    /// in one temp folder. Mono reads these places once a process, so the tests do not run in parallel.
    /// </summary>
    public abstract class TestEnvironment : IDisposable
    {
        protected static readonly string Root = Path.Combine(Path.GetTempPath(), "ErrorReportingTests");

        protected const string EventSource = "ErrorReportingTests";

        private readonly BlockingCollection<Action> posted = new BlockingCollection<Action>();

        static TestEnvironment()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Root, "eventlog"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        }

        protected TestEnvironment()
        {
            this.Dispose();
            Directory.CreateDirectory(this.InstallPath);

            // Every Windows has an Application log; Mono's file-backed one is made with its source.
            EventLog.CreateEventSource(EventSource, "Application");
        }

        /// <summary>
        /// Gets the install path that <see cref="RegisterInstallPath"/> registers. The service
        /// takes its first two characters as the drive, so on Linux the report and solution
        /// folders sit under "/t/OMRON".
        /// </summary>
        protected string InstallPath
        {
            get { return Path.Combine(Root, "Sysmac Studio"); }
        }

        protected string DriveOmronFolder
        {
            get { return Path.Combine(this.InstallPath.Substring(0, 2), "OMRON"); }
        }

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
            foreach (var folder in Directory.Exists(Root) ? Directory.GetDirectories(Root) : new string[0])
            {
                if (Path.GetFileName(folder) != "registry")
                {
                    Directory.Delete(folder, true);
                }
            }

            var drive = this.InstallPath.Substring(0, 2);
            if (Directory.Exists(this.DriveOmronFolder))
            {
                Directory.Delete(this.DriveOmronFolder, true);
                if (Directory.GetFileSystemEntries(drive).Length == 0)
                {
                    Directory.Delete(drive);
                }
            }
        }

        protected void RegisterInstallPath()
        {
            using (var key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Omron\\Sysmac Studio"))
            {
                key.SetValue("INSTALLPATH", this.InstallPath);
            }
        }

        /// <summary>
        /// Makes the test's thread the UI thread: the background workers started on it from now on
        /// post back to it, and <see cref="RunUntil"/> runs what they post.
        /// </summary>
        protected void UseUiThread()
        {
            SynchronizationContext.SetSynchronizationContext(new UiContext(this.posted));
        }

        /// <summary>
        /// Runs what the background workers post back, on this thread, until the condition holds.
        /// </summary>
        protected void RunUntil(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Action action;
                if (this.posted.TryTake(out action, 50))
                {
                    action();
                }

                Assert.True(watch.Elapsed < TimeSpan.FromMinutes(2), "timed out");
            }
        }

        /// <summary>
        /// Puts an Explorer.exe first on PATH that records its arguments, and returns the record's path.
        /// </summary>
        protected string RecordExplorer()
        {
            var folder = Path.Combine(Root, "bin");
            var record = Path.Combine(folder, "explorer.txt");
            var explorer = Path.Combine(folder, "Explorer.exe");
            Directory.CreateDirectory(folder);
            File.WriteAllText(explorer, "#!/bin/sh\necho \"$*\" >> '" + record + "'\n");
            Process.Start("chmod", "+x \"" + explorer + "\"").WaitForExit();
            var path = Environment.GetEnvironmentVariable("PATH");
            if (!path.StartsWith(folder, StringComparison.Ordinal))
            {
                Environment.SetEnvironmentVariable("PATH", folder + Path.PathSeparator + path);
            }

            return record;
        }

        private sealed class UiContext : SynchronizationContext
        {
            private readonly BlockingCollection<Action> posted;

            public UiContext(BlockingCollection<Action> posted)
            {
                this.posted = posted;
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                this.posted.Add(() => d(state));
            }
        }
    }
}
