/*
 * Gives each test a fresh temporary working folder, the three stub servers on fixed loopback
 * ports, and two ways into the reader: reflection on its private static methods, or a Mono run of
 * the built executable. The read-back helpers give empty results when nothing has arrived yet.
 * Test parallelism is switched off for the whole assembly, because each instance takes the same
 * ports and sets the process's current directory and environment. For the same reason, Dispose
 * must run before the next instance is made.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using KingDbReader.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KingDbReader.Tests
{
    // The stand-ins on loopback ports, a temporary working folder and the program's own code run through them
    public class Stands : IDisposable
    {
        public const string KingPort = "18080";
        public const string HubURL = "http://127.0.0.1:18091/";
        public const string Key = "TESTKEY";
        /// <summary>
        /// A new GUID per instance, written without dashes, keeps each test's files apart.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "kingdbreader-" + Guid.NewGuid().ToString("N"));
        public readonly KingWebServices King;
        public readonly EvbefenHub Hub;
        public readonly LicenseServer License;

        public Stands()
        {
            Directory.CreateDirectory(Folder);
            // Relative paths used in this process, by the tests and by the reflected calls,
            // resolve against this folder.
            Directory.SetCurrentDirectory(Folder);
            // Points the in-process calls at the licence stub; Run sets the same variable again
            // for the child process.
            Environment.SetEnvironmentVariable("EVBEFEN_LICENSESERVER", "http://127.0.0.1:18092");
            King = new KingWebServices(int.Parse(KingPort), "DemoArt", "geheim");
            Hub = new EvbefenHub(18091, Folder);
            License = new LicenseServer(18092, Folder);
        }

        public void Put(string name, string content)
        {
            File.WriteAllText(Path.Combine(Folder, name), content);
        }

        public string Updates()
        {
            string file = Path.Combine(Hub.ReceivedFolder, "updates.txt");
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        public string[] Received()
        {
            // The hub creates this folder only on its first request, so before that the result is
            // an empty array.
            return Directory.Exists(Hub.ReceivedFolder) ? Directory.GetFiles(Hub.ReceivedFolder, "*.xml") : new string[0];
        }

        public string CustomerLog()
        {
            return File.Exists(License.CustomerLogFile) ? File.ReadAllText(License.CustomerLogFile) : "";
        }

        public static object Call(string method, params object[] args)
        {
            // GetMethod finds a non-public static method by name and gives null when there is
            // none. args must match its parameters in count and type, and an exception the method
            // throws arrives wrapped in TargetInvocationException.
            return typeof(Program).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        // Runs the built KingDbReader.exe with mono in the working folder, as a person starts it
        public string Run(string exe, string input, params string[] args)
        {
            // The arguments are joined with spaces and not quoted, so each one must be a single
            // word.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args));
            start.WorkingDirectory = Folder;
            start.UseShellExecute = false;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            start.EnvironmentVariables["EVBEFEN_LICENSESERVER"] = "http://127.0.0.1:18092";
            using (Process process = Process.Start(start))
            {
                process.StandardInput.Write(input);
                // Closing stdin gives the program end of input after the given answers; stdout is
                // read to its end before the wait, so a full pipe cannot stall the child.
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                // A run that takes longer than 60 seconds fails the test.
                Assert.True(process.WaitForExit(60000));
                return output;
            }
        }

        public void Dispose()
        {
            King.Dispose();
            Hub.Dispose();
            License.Dispose();
            // Moves the current directory out of this test's folder before the next test sets its
            // own.
            Directory.SetCurrentDirectory(Path.GetTempPath());
        }
    }
}
