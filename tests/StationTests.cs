/*
 * Drives the built setup program end to end. Each test gives it a fresh home folder and runs it
 * through Run inside a private network namespace, beside a Python HTTP server bound to a chosen
 * address, with its menu answers fed on stdin. The test then checks the printed launch lines and
 * the files left under the home's app-data folder. The server serves stubs/server on port 3000,
 * and the same stubs folder is put first on PATH.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;

namespace HardwareSetup.Tests
{
    // Each test runs the built program as a user does, with its answers on stdin. Every run is in a
    // network namespace of its own with the server stand-in answering there, so the subnet scan
    // never leaves this machine.
    public class StationTests
    {
        static readonly string Root = FindRoot();
        static readonly string BuiltDll = Path.Combine(AppContext.BaseDirectory, "Program.dll");

        static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
            return dir.FullName;
        }

        // GetFolderPath gives "" for a missing folder, so both must exist.
        static string NewHome()
        {
            string home = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(home, ".local", "share"));
            Directory.CreateDirectory(Path.Combine(home, "Desktop"));
            return home;
        }

        // App-data paths keep the program's backslash, so entries are found by their ending.
        static string AppData(string home, string ending)
        {
            // Single fails the test if no entry, or more than one, has this ending, so each home
            // must hold exactly one match.
            return Directory.GetFileSystemEntries(Path.Combine(home, ".local", "share")).Single(e => e.EndsWith(ending));
        }

        static string Run(string home, string address, string answers, string dll = null, string network = "")
        {
            var start = new ProcessStartInfo("unshare")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.ArgumentList.Add("-n");
            start.ArgumentList.Add("bash");
            start.ArgumentList.Add("-c");
            // Brings up loopback and runs any extra network setup, then starts the server in the
            // background. It polls with bash's /dev/tcp until a connect to port 3000 succeeds, so
            // the program never starts before the server listens. Finally it kills the server
            // through $! and exits with the program's own status.
            start.ArgumentList.Add("ip link set lo up; " + network + "\n"
                + "python3 -m http.server 3000 --bind \"$ADDRESS\" --directory \"$ROOT/stubs/server\" >/dev/null 2>&1 &\n"
                + "until (exec 3<>/dev/tcp/$ADDRESS/3000) 2>/dev/null; do sleep 0.1; done\n"
                + "dotnet \"$DLL\"; status=$?; kill $!; exit $status");
            start.Environment["HOME"] = home;
            // With both XDG variables gone, the app-data folder falls back to HOME/.local/share,
            // the folder NewHome created.
            start.Environment.Remove("XDG_DATA_HOME");
            start.Environment.Remove("XDG_CONFIG_HOME");
            // Prepending stubs makes commands placed there win over system ones of the same name.
            start.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + start.Environment["PATH"];
            start.Environment["ADDRESS"] = address;
            start.Environment["ROOT"] = Root;
            start.Environment["DLL"] = dll ?? BuiltDll;

            using var process = Process.Start(start);
            // Both streams are drained asynchronously before input is written, so a full pipe
            // cannot stall the child while the test waits on it.
            var output = process.StandardOutput.ReadToEndAsync();
            var errors = process.StandardError.ReadToEndAsync();
            process.StandardInput.Write(answers);
            // Closing stdin gives the program end of input after the last answer.
            process.StandardInput.Close();
            // On the 90 second timeout the whole process tree, the server included, is killed
            // before the test fails.
            if (!process.WaitForExit(90000))
            {
                process.Kill(true);
                Assert.Fail("The program did not exit.");
            }
            // The failure message carries both stdout and stderr, to show where the run stopped.
            Assert.True(process.ExitCode == 0, output.Result + errors.Result);
            return output.Result;
        }

        [Fact]
        public void InstallsStations()
        {
            string home = NewHome();
            string rogue = Path.Combine(home, "Desktop", "Google Chrome.lnk");
            // An empty shortcut on the desktop that the run must remove.
            File.WriteAllText(rogue, "");

            string output = Run(home, "127.0.0.1", "x\n\n1\n\nK\n0\n");

            Assert.Contains("Found on Localhost (127.0.0.1)", output);
            // The answers contain exactly one rejected entry.
            Assert.Single(Regex.Matches(output, "Invalid selection\\."));
            int kitchen = output.IndexOf("--app=http://127.0.0.1:3000/cocina.html?station=togo --kiosk");
            // The kitchen launch must appear, and the kiosk launch must come after it.
            Assert.True(kitchen >= 0 && output.IndexOf("--app=http://127.0.0.1:3000/kiosco.html --kiosk") > kitchen, output);
            string icons = AppData(home, "\\Icons");
            Assert.Equal(File.ReadAllBytes(Path.Combine(Root, "src", "Icons", "kitchen.ico")), File.ReadAllBytes(Path.Combine(icons, "kitchen.ico")));
            Assert.True(File.Exists(Path.Combine(icons, "pos.ico")));
            Assert.Equal("127.0.0.1", File.ReadAllText(AppData(home, "\\server_ip.txt")));
            Assert.False(File.Exists(rogue));
        }

        [Fact]
        public void ServerIpSetByHandIsRememberedOnTheNextStart()
        {
            string home = NewHome();

            string output = Run(home, "127.0.0.2", "C\nnot a host!\nC\n127.0.0.2\n8\n0\n");

            Assert.Contains("Default: 127.0.0.1", output);
            // Once before and once after the rejected entry.
            Assert.Equal(2, Regex.Matches(output, "Central Server: 127\\.0\\.0\\.1 ").Count);
            Assert.Contains("Central Server: 127.0.0.2 ", output);
            Assert.Contains("--app=http://127.0.0.2:3000/caja_v14.html?station=2 --kiosk", output);
            Assert.Equal("127.0.0.2", File.ReadAllText(AppData(home, "\\server_ip.txt")));

            // The second run on the same home answers only 0 and must find the server through the
            // address the first run saved.
            Assert.Contains("Found at 127.0.0.2 (Saved IP)", Run(home, "127.0.0.2", "0\n"));
        }

        [Fact]
        public void ScanFindsTheServerOnASubnet()
        {
            string home = NewHome();

            // The /32 address on lo exists only inside this namespace, so the scan finds the
            // server at 10.0.0.7.
            string output = Run(home, "10.0.0.7", "6\n0\n", network: "ip addr add 10.0.0.7/32 dev lo");

            Assert.Contains("Found at 10.0.0.7", output);
            Assert.Contains("--app=http://10.0.0.7:3000/espera.html --kiosk", output);
        }

        [Fact]
        public void DownloadsTheIconWhenTheSetupFolderLacksIt()
        {
            string home = NewHome();
            string setup = Directory.CreateTempSubdirectory().FullName;
            // Only the program and its runtime config are copied, so no Icons folder sits beside
            // it and photo_hub.ico must come from the server.
            foreach (string file in new[] { "Program.dll", "Program.runtimeconfig.json" })
            {
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(setup, file));
            }

            string output = Run(home, "127.0.0.1", "4\n\nC\n127.0.0.9\n5\n0\n", Path.Combine(setup, "Program.dll"));

            string icons = AppData(home, "\\Icons");
            Assert.Equal(File.ReadAllBytes(Path.Combine(Root, "src", "Icons", "photo_hub.ico")), File.ReadAllBytes(Path.Combine(icons, "photo_hub.ico")));
            // Nothing answers on 127.0.0.9, yet the station is still launched.
            Assert.False(File.Exists(Path.Combine(icons, "runner.ico")));
            Assert.Contains("--app=http://127.0.0.9:3000/runner.html --kiosk", output);
        }
    }
}
