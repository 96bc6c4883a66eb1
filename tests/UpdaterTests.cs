/*
 * Each test exercises the built updater end to end. NewAppFolder lays out a fresh folder holding
 * the updater, the client and its config, and a test may then add a temp folder, edit the config
 * or start a process. RunUpdater runs the updater there, and each test checks the resulting files,
 * the console output and the log read by ReadLog. The tests expect files under temp to replace
 * those in the app folder, a running client to end, and the client to restart with argument 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace RenveNix.SmartClientAutoCopy.Tests
{
    // Each test runs the built updater under Mono in a fresh folder beside the stand-in client.
    public class UpdaterTests
    {
        /// <summary>
        /// The client prints its name and its space-joined arguments, so this line means it
        /// received the single argument "0".
        /// </summary>
        const string ClientLine = "RenveNix.SmartClient started with: 0";

        static string NewAppFolder()
        {
            // A uniquely named folder per test keeps tests from seeing each other's files.
            string dir = Directory.CreateTempSubdirectory("autocopy-").FullName;
            foreach (string name in new[] { "RenveNix.SmartClientAutoCopy.exe", "RenveNix.SmartClient.exe", "RenveNix.SmartClient.exe.config" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(dir, name));
            return dir;
        }

        // Reading to the end waits for the started client too, as it shares the updater's output.
        static string RunUpdater(string dir)
        {
            var start = new ProcessStartInfo("mono", "RenveNix.SmartClientAutoCopy.exe") { WorkingDirectory = dir, RedirectStandardOutput = true };
            // MONO_IOMAP=all has Mono match paths without regard to letter case on case-sensitive
            // file systems.
            start.Environment["MONO_IOMAP"] = "all";
            using Process process = Process.Start(start);
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        static string ReadLog(string dir)
        {
            string path = Path.Combine(dir, "自动更新程序日志.log");
            // A missing log reads as empty, so "no log" and "empty log" both pass an equality with
            // "".
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        [Fact]
        public void ApplyUpdateReplacesFilesAndRemovesTemp()
        {
            string dir = NewAppFolder();
            string temp = Directory.CreateDirectory(Path.Combine(dir, "temp")).FullName;
            File.WriteAllText(Path.Combine(dir, "data.txt"), "old");
            File.WriteAllText(Path.Combine(temp, "data.txt"), "new");
            File.WriteAllText(Path.Combine(temp, "locked.txt"), "read-only");
            // A read-only source file must still reach the app folder, as the assertion on
            // locked.txt checks.
            new FileInfo(Path.Combine(temp, "locked.txt")).IsReadOnly = true;
            // A running client instance: a copy of sleep under the client's process name.
            File.Copy("/bin/sleep", Path.Combine(dir, "RenveNix.SmartClient"));
            using Process client = Process.Start(Path.Combine(dir, "RenveNix.SmartClient"), "30");

            RunUpdater(dir);

            // The updater must end the running client; the 5000 ms bound fails the test well
            // before sleep's own 30 seconds run out.
            Assert.True(client.WaitForExit(5000));

            Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "data.txt")));
            Assert.Equal("read-only", File.ReadAllText(Path.Combine(dir, "locked.txt")));
            Assert.False(Directory.Exists(temp));
            Assert.Equal("", ReadLog(dir));
        }

        [Fact]
        public void RestartClientStartsStartAppWithArgumentZero()
        {
            string dir = NewAppFolder();
            Assert.Contains(ClientLine, RunUpdater(dir));
            Assert.Equal("", ReadLog(dir));
        }

        [Fact]
        public void MissingClientConfigIsLoggedAndNothingStarts()
        {
            string dir = NewAppFolder();
            File.Delete(Path.Combine(dir, "RenveNix.SmartClient.exe.config"));
            Assert.DoesNotContain(ClientLine, RunUpdater(dir));
            Assert.Contains("RenveNix.SmartClient.exe.config", ReadLog(dir));
        }

        [Fact]
        public void FailedMoveIsLoggedAndClientStillStarts()
        {
            string dir = NewAppFolder();
            // A directory named blocked stands where temp/blocked must go, so that one move fails.
            Directory.CreateDirectory(Path.Combine(dir, "blocked"));
            Directory.CreateDirectory(Path.Combine(dir, "temp"));
            File.WriteAllText(Path.Combine(dir, "temp", "blocked"), "file");
            Assert.Contains(ClientLine, RunUpdater(dir));
            Assert.NotEqual("", ReadLog(dir).Trim());
        }

        [Fact]
        public void EmptyStartAppStartsNothingAndLogsNothing()
        {
            string dir = NewAppFolder();
            string config = Path.Combine(dir, "RenveNix.SmartClient.exe.config");
            // Blanking the config value must leave the updater with no output at all.
            File.WriteAllText(config, File.ReadAllText(config).Replace("value=\"RenveNix.SmartClient.exe\"", "value=\"\""));
            Assert.Equal("", RunUpdater(dir));
            Assert.Equal("", ReadLog(dir));
        }
    }
}
