/*
 * Starts the built executable under mono as a child process with WINAPI_STANDIN_DIR set to a
 * per-test directory, passes command-line options and reads what it prints. Outcomes are checked
 * through the console text and the drivers, printers and ports files left in that directory. xUnit
 * creates a new instance for each test, so each test gets its own directory name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Xunit;

namespace ILP4200_DriverInstaller.Tests
{
    /* The program itself, started from the command line with its own stand-in state. */
    public class SilentTests
    {
        /// <summary>
        /// Only a name: nothing creates it here, so the bad-options test can assert it still
        /// doesn't exist.
        /// </summary>
        readonly string standIn = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
        static readonly string Exe = Path.Combine(Installer.AppDir, "ILP4200_DriverInstaller.exe");

        Process Start(string file, string args)
        {
            var start = new ProcessStartInfo(file, args)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true
            };
            // Set on the child's environment only, so tests in this process are not affected.
            start.EnvironmentVariables["WINAPI_STANDIN_DIR"] = standIn;
            return Process.Start(start);
        }

        string Run(string args)
        {
            using (Process program = Start("mono", "\"" + Exe + "\" " + args))
            {
                // Closed at once so the program gets end of input; output is read to the end
                // before waiting, so a full pipe can't stall both processes.
                program.StandardInput.Close();
                string output = program.StandardOutput.ReadToEnd();
                Assert.True(program.WaitForExit(60000));
                return output;
            }
        }

        string[] State(string file)
        {
            string path = Path.Combine(standIn, file);
            return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        }

        [Fact]
        public void InstallsTheDriverAndAPrinterOnTheGivenPort()
        {
            // -i picks the model, -p the port name, -a the address; with -x the program does not
            // wait for a key, as the last test shows.
            string output = Run("-i 1 -p P1 -a 127.0.0.1 -x");
            Assert.Contains("version 1.0.0.0 [", output);
            Assert.Contains("Zendanex Driver Publisher", output);
            foreach (string step in new[] { "Unpack driver package", "Check certificate", "Printer driver", "Add port", "Add printer" })
                Assert.Contains(step + " \u2713", output);
            // A driver line starts with the driver name and a tab.
            Assert.StartsWith("Zendanex ILP4200\t", State("drivers")[0]);
            Assert.Equal("Zendanex ILP4200\tZendanex ILP4200\tP1", State("printers")[0]);
            Assert.Equal("P1\t127.0.0.1\t9100", State("ports")[0]);
        }

        [Fact]
        public void WithoutPortAndAddressOnlyTheDriverIsInstalled()
        {
            string output = Run("-i 1 -x");
            Assert.Contains("Install drivers \u2713", output);
            Assert.DoesNotContain("Add port", output);
            Assert.Single(State("drivers"));
            Assert.Empty(State("printers"));
        }

        [Fact]
        public void AnotherCertificateFileTakesThePlaceOfTheCatalog()
        {
            // A certificate file that isn't there fails only the certificate step; the driver is
            // still installed.
            string output = Run("-i 1 -c missing.cer -x");
            Assert.Contains("Check certificate \u2717", output);
            Assert.Contains("Install drivers \u2713", output);
        }

        [Fact]
        public void AnIntermediateCertificateGoesAmongTheIntermediatesNotTheRoots()
        {
            Directory.CreateDirectory(standIn);
            string ca = Path.Combine(standIn, "ca");
            // The first command makes a self-signed root with its key in PEM; the second signs an
            // intermediate with that root, discards its key and writes DER to ca.cer.
            foreach (string args in new[] { "Root -keyout {0}.key -out {0}.pem", "Intermediate -keyout /dev/null -CA {0}.pem -CAkey {0}.key -outform DER -out {0}.cer" })
                using (Process openssl = Start("openssl", "req -x509 -newkey rsa:2048 -nodes -subj /CN=" + string.Format(args, ca)))
                    Assert.True(openssl.WaitForExit(60000));
            var intermediate = new X509Certificate2(ca + ".cer");
            Run("-i 1 -c " + ca + ".cer -x");
            // Each store is checked and then cleared of the certificate, so later runs start
            // without it; it must be among the intermediates and not the roots.
            bool[] held = new[] { StoreName.AuthRoot, StoreName.CertificateAuthority }.Select(name =>
            {
                var store = new X509Store(name, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                bool contains = store.Certificates.Contains(intermediate);
                store.Remove(intermediate);
                store.Close();
                return contains;
            }).ToArray();
            Assert.Equal(new[] { false, true }, held);
        }

        [Fact]
        public void BadOptionsPrintTheHelpAndInstallNothing()
        {
            // Unknown model, port without address, bad address, unknown option, -i without a
            // value, and no -i at all.
            foreach (string args in new[] { "-i 7", "-i 1 -p P1", "-i 1 -a 1.2.3 -p P1", "-i 1 -q", "-i", "-x" })
            {
                string output = Run(args);
                Assert.Contains("Usage: ILP4200_DriverInstaller.exe -i <model>", output);
                Assert.Contains("(1=ILP4200)", output);
                Assert.DoesNotContain("\u2713", output);
            }
            // Since no bad option created the directory, none of them wrote any state.
            Assert.False(Directory.Exists(standIn));
        }

        [Fact]
        public void WithoutXTheConsoleWaitsForAKey()
        {
            // script gives the program a pseudo-terminal, so it behaves as in a console; -e passes
            // on its exit code and /dev/null discards the transcript.
            using (Process console = Start("script", "-qefc \"mono '" + Exe + "' -i 1\" /dev/null"))
            {
                string output = "";
                while (!output.Contains("Press any key")) output += (char)console.StandardOutput.Read();
                // Still running a second after the prompt shows it is waiting for the key, not
                // just printing.
                Thread.Sleep(1000);
                Assert.False(console.HasExited);
                console.StandardInput.Write("k");
                console.StandardInput.Flush();
                Assert.True(console.WaitForExit(20000));
            }
            Assert.Single(State("drivers"));
        }
    }
}
