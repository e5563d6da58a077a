/*
 * Tests the program end to end through the service table stub. Each test copies
 * BootstrapClient.exe and ServiceManager.dll into a new temporary root and writes their config
 * there. It then runs the program under mono with SERVICE_TABLE pointing at the root's table
 * folder and reads the table entry to see what happened. Started processes are collected so that
 * Dispose can kill any still running before deleting the root. The two theories instead call
 * Client and ClientService in-process, inside an application domain given a config file written
 * for that call. Tests run one after another, so only one test at a time starts programs or
 * registers the IPC channel on port 9090.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using Sage.Sim.BootstrapClient.Listener;
using Sage.Sim.BootstrapClient.Logic;
using Sage.Sim.BootstrapClient.Service;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sage.Sim.BootstrapClient.Tests
{
    /// <summary>
    /// Each test runs a copy of the built program in a folder of its own, with its own config and
    /// service table.
    /// </summary>
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// xUnit builds one instance per test, so each test gets its own GUID-named folder.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly List<Process> _started = new List<Process>();

        private string Exe
        {
            get { return Path.Combine(_root, "BootstrapClient.exe"); }
        }

        private string Table
        {
            get { return Path.Combine(_root, "table"); }
        }

        private string Entry
        {
            // Null when no entry exists, which is how the tests check an uninstall.
            get { return File.Exists(Table + "/PridaTra.service") ? File.ReadAllText(Table + "/PridaTra.service") : null; }
        }

        public ServiceTests()
        {
            Directory.CreateDirectory(_root);
            foreach (string file in new[] { "BootstrapClient.exe", "ServiceManager.dll" })
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(_root, file));
            }
            // The folder settings are relative, so they resolve under this test's root next to the
            // copied program.
            File.WriteAllText(Exe + ".config", Config("UpdateInterval_seconds", "2", "UpdateFolder", "published", "InstallFolder", "installed"));
        }

        [Fact]
        public void InstallRegistersTheService()
        {
            Assert.Equal(0, Run("/INSTALL"));

            // WriteAllLines ends each line with the platform newline, "\n" under mono on Linux,
            // including after the empty Pid.
            Assert.Equal("ServiceName=PridaTra\nDisplayName=Sage Installation Manager Client Service\nDescription=" +
                         ClientService.ClientServiceDescription + "\nStartType=Automatic\nAccount=LocalSystem\nBinaryPath=" +
                         Exe + "\nStatus=Stopped\nPid=\n", Entry);
        }

        [Fact]
        public void UninstallRemovesTheService()
        {
            Run("/install");

            Assert.Equal(0, Run("/uninstall"));

            Assert.Null(Entry);
        }

        [Fact]
        public void StartRunsTheServiceUntilStoppedAndASecondStartEndsAtOnce()
        {
            Run("/install");
            Process running = Start("");
            WaitUntil(() => Entry.Contains("Status=Running"));

            // A second run with an argument is expected to end at once with 0 while the installed
            // service keeps running.
            Assert.Equal(0, Run("any"));

            // Sends SIGTERM, which the stub's ServiceBase.Run turns into OnStop and a Stopped
            // entry.
            Stop(running);
            Assert.Equal(0, running.ExitCode);
            Assert.Contains("Status=Stopped", Entry);
        }

        [Fact]
        public void CommandsWithNothingToDoEndAtOnceAndAFailedInstallReturnsMinusOne()
        {
            Assert.Equal(0, Run(""));
            Assert.Equal(0, Run("/uninstall"));
            Assert.Null(Entry);

            Run("/install");
            Assert.Equal(0, Run("/install"));
            // A second install must leave exactly one file in the table: the entry itself and no
            // leftover .new file.
            Assert.Single(Directory.GetFiles(Table));

            Directory.Delete(Table, true);
            // A plain file where the table folder should be makes Directory.CreateDirectory fail.
            // An exit code of -1 reads as 255 because a Unix exit status keeps only the low byte.
            File.WriteAllText(Table, "not a folder");
            Assert.Equal(255, Run("/install"));
        }

        [Fact]
        public void TimerInstallsANewerVersionOnce()
        {
            Publish("2.0");
            Run("/install");
            Process running = Start("");

            WaitUntil(() => File.Exists(_root + "/installed/version.txt"));
            // If the same version were installed again after the deletion, this file would come
            // back during the five-second wait.
            File.Delete(_root + "/installed/sub/app.txt");
            Thread.Sleep(5000);
            Stop(running);

            Assert.Equal("2.0", File.ReadAllText(_root + "/installed/version.txt"));
            Assert.False(File.Exists(_root + "/installed/sub/app.txt"), "the same version was installed again");
        }

        [Fact]
        public void ListenerReceivesEveryStepOnceItIsThere()
        {
            Run("/install");
            Process running = Start("");
            WaitUntil(() => Entry.Contains("Status=Running"));
            // Lets at least one 2-second tick pass before anything is published and before a
            // listener exists. The checks below expect the first three printed lines to be the
            // update's steps.
            Thread.Sleep(3000);
            Publish("2.0");
            var channel = new IpcChannel("localhost:9090");
            ChannelServices.RegisterChannel(channel, false);
            var printed = new StringWriter();
            // PrintedSimMessage writes each message to Console, so redirecting Console.Out
            // captures what the service sends.
            Console.SetOut(printed);
            RemotingServices.Marshal(new PrintedSimMessage(), "RemoteSimMessage");

            // Three lines ending in "\n" split into four pieces, so more than 3 pieces means at
            // least three complete lines.
            WaitUntil(() => printed.ToString().Split('\n').Length > 3);
            Stop(running);
            ChannelServices.UnregisterChannel(channel);

            string[] steps = { "Update available: version 2.0 published, none installed", "Downloaded version 2.0 to ", "Installed version 2.0 in " };
            string[] messages = printed.ToString().Split('\n');
            // Each line is expected to be a timestamp, the service assembly's version in brackets,
            // and the text. Splitting once on the middle part separates the timestamp from the
            // text.
            string version = " [" + typeof(ClientService).Assembly.GetName().Version + "] - ";
            for (int i = 0; i < steps.Length; i++)
            {
                string[] parts = messages[i].Split(new[] { version }, 2, StringSplitOptions.None);
                Assert.InRange(DateTime.Parse(parts[0]), DateTime.Now.AddMinutes(-1), DateTime.Now);
                Assert.True(parts[1].StartsWith(steps[i]), messages[i]);
            }
        }

        [Theory]
        [InlineData("2.0", "False: No update: version 2.0 published, 2.0 installed")]
        [InlineData("2.1", "False: No update: version 2.0 published, 2.1 installed")]
        [InlineData("2.0 without UpdateFolder", "False: Update check failed: ")]
        public void UpdateCheck(string installed, string expected)
        {
            Publish("2.0");
            // Only the first word becomes the installed version. The rest of the case text only
            // selects whether UpdateFolder is removed.
            File.WriteAllText(_root + "/installed/version.txt", installed.Split(' ')[0]);
            if (installed.Contains("without"))
            {
                Directory.Delete(_root + "/published", true);
            }

            // Absolute paths are passed here, which Client keeps as they are instead of combining
            // them with the domain's base directory.
            Assert.StartsWith(expected, InDomain(CheckForUpdate, "UpdateFolder", _root + "/published", "InstallFolder", _root + "/installed"));
        }

        [Theory]
        [InlineData(null, "1800000")]
        [InlineData("soon", "1800000")]
        [InlineData("1", "2000")]
        [InlineData("60", "60000")]
        public void TimerInterval(string configured, string expected)
        {
            // The cases expect 1800000 ms for a missing or unparsable setting, 2000 for "1", and
            // seconds times 1000 for "60".
            Assert.Equal(expected, InDomain(ReadTimerInterval, configured == null ? new string[0] : new[] { "UpdateInterval_seconds", configured }));
        }

        private static void CheckForUpdate()
        {
            string message;
            bool available = Client.IsUpdateAvailable(out message);
            // The result goes back as a string in the domain's data, which InDomain reads with
            // GetData.
            AppDomain.CurrentDomain.SetData("result", available + ": " + message);
        }

        private static void ReadTimerInterval()
        {
            AppDomain.CurrentDomain.SetData("result", new ClientService().TimerInterval.ToString());
        }

        // An application domain of its own reads the settings from its own config file.
        private static string InDomain(CrossAppDomainDelegate call, params string[] settings)
        {
            // The new domain reads appSettings from this file instead of the test host's config.
            string config = Path.GetTempFileName();
            File.WriteAllText(config, Config(settings));
            var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config };
            AppDomain domain = AppDomain.CreateDomain("config", null, setup);
            domain.DoCallBack(call);
            return (string)domain.GetData("result");
        }

        private static string Config(params string[] settings)
        {
            // Settings are key-value pairs: ("a","1","b","2") gives two add elements. An odd last
            // item is dropped by the integer division.
            return "<configuration><appSettings>" + String.Concat(Enumerable.Range(0, settings.Length / 2).Select(i =>
                "<add key=\"" + settings[2 * i] + "\" value=\"" + settings[2 * i + 1] + "\" />")) + "</appSettings></configuration>";
        }

        private void Publish(string version)
        {
            Directory.CreateDirectory(_root + "/published/sub");
            Directory.CreateDirectory(_root + "/installed");
            File.WriteAllText(_root + "/published/sub/app.txt", "app");
            File.WriteAllText(_root + "/published/version.txt", version);
        }

        private Process Start(string arguments)
        {
            // UseShellExecute must be false for EnvironmentVariables to apply. SERVICE_TABLE
            // points the stub at this test's table.
            var startInfo = new ProcessStartInfo("mono", "\"" + Exe + "\" " + arguments) { UseShellExecute = false };
            startInfo.EnvironmentVariables["SERVICE_TABLE"] = Table;
            _started.Add(Process.Start(startInfo));
            return _started.Last();
        }

        public void Dispose()
        {
            // Kills processes a failed test left running, before deleting the root they run from.
            foreach (Process process in _started.Where(process => !process.HasExited))
            {
                process.Kill();
            }
            Directory.Delete(_root, true);
        }

        private int Run(string arguments)
        {
            Process process = Start(arguments);
            Assert.True(process.WaitForExit(10000), "the program did not exit");
            return process.ExitCode;
        }

        private static void Stop(Process process)
        {
            // Sends SIGTERM through kill, because Process.Kill sends SIGKILL under mono, which
            // skips the service's stop handling and leaves the exit code unchecked.
            Process.Start("kill", "-TERM " + process.Id).WaitForExit();
            Assert.True(process.WaitForExit(10000), "the service did not stop");
        }

        private static void WaitUntil(Func<bool> condition)
        {
            // Polls up to 200 times at 100 ms, about 20 seconds. The final call asserts, so a
            // condition that never holds fails the test.
            for (int i = 0; i < 200 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }
    }
}
