/*
 * Runs the built reader as a separate Mono process in the temporary folder, to check its
 * first-start install, the --config dialogue, the help text, start-up logging and self-update.
 * Install copies the executable that holds the test's Program into the folder and runs it once.
 * Configure and most tests then run the installed copy, at a path that the checks combine with the
 * working folder. Release writes an empty assembly with a chosen version as release.exe, which the
 * licence server then serves as the latest release.
 */
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using Xunit;

namespace KingDbReader.Tests
{
    public class StartTests : IDisposable
    {
        /// <summary>
        /// The path the first start is expected to move the reader to; the checks combine it with
        /// the temp folder, and Run resolves it against that folder as its working directory.
        /// </summary>
        private const string Installed = @"C:\Evbefen\KING-DatabaseReader\KingDbReader.exe";
        /// <summary>
        /// Where the replaced executable is kept; after an update it still carries the version it
        /// had before.
        /// </summary>
        private const string Previous = @"C:\Evbefen\KING-DatabaseReader\UpdateData\previous.exe";
        private readonly Stands stands = new Stands();

        private string Install()
        {
            string exe = Path.Combine(stands.Folder, "KingDbReader.exe");
            File.Copy(typeof(Program).Assembly.Location, exe);
            // A single newline is the only input this first run gets.
            return stands.Run(exe, "\n");
        }

        private string Configure()
        {
            // Answers to the config prompts in this order: ini name, database, user, password, the
            // three hub addresses, licence key, image folder, web services port, administration
            // and web services password. The next test checks that each answer lands in the
            // matching ConfigModel field.
            return stands.Run(Installed, "settings.ini\nKingDataDigger_Demo\ndba\ndbgeheim\n" + Stands.HubURL + "tables\n" + Stands.HubURL + "report\n"
                + Stands.HubURL + "update\n" + Stands.Key + "\nimages\n" + Stands.KingPort + "\nDemoArt\nwsgeheim\n", "--config");
        }

        private Version VersionOf(string file)
        {
            return AssemblyName.GetAssemblyName(Path.Combine(stands.Folder, file)).Version;
        }

        private void Release(Version version)
        {
            // The assembly holds no code, only a name and a version; Save writes it into the temp
            // folder.
            AssemblyBuilder release = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("KingDbReader") { Version = version }, AssemblyBuilderAccess.Save, stands.Folder);
            release.DefineDynamicModule("release.exe", "release.exe");
            release.Save("release.exe");
        }

        [Fact]
        public void FirstStartInstallsItself()
        {
            Assert.Contains("EVBEFEN Connect is geinstalleerd", Install());
            // After a first start, the installed and kept copies carry the same version, and the
            // copied executable is gone from the folder.
            Assert.Equal(VersionOf(Previous), VersionOf(Installed));
            Assert.False(File.Exists(Path.Combine(stands.Folder, "KingDbReader.exe")));
            Assert.True(Directory.Exists(Path.Combine(stands.Folder, @"C:\Evbefen\KING-DatabaseReader\config")));
        }

        [Fact]
        public void ConfigWritesAnIniThatConfigReaderReadsBack()
        {
            Install();
            Assert.Contains("Configuratie opgeslagen", Configure());

            string ini = Path.Combine(stands.Folder, @"C:\Evbefen\KING-DatabaseReader\config", "settings.ini");
            string text = File.ReadAllText(ini);
            // The ini holds neither password in plain text. Yet ConfigReader gives the database
            // password back in plain text, while the web services password still needs Cryptor to
            // decrypt it.
            Assert.DoesNotContain("dbgeheim", text);
            Assert.DoesNotContain("wsgeheim", text);
            ConfigModel config = ConfigReader.ReadConfig(ini);
            Assert.Equal(new[] { "KingDataDigger_Demo", "dba", "dbgeheim", Stands.HubURL + "tables", Stands.HubURL + "report", Stands.HubURL + "update", Stands.Key, "images", Stands.KingPort, "DemoArt", "wsgeheim" },
                new[] { config.Database, config.Username, config.Password, config.RequestURL, config.ReportURL, config.UpdateURL, config.LicenseKey, config.ImageFolder, config.WebServicesPort, config.WebServicesAdministration, Cryptor.DecryptString(config.WebServicesPassword) });
        }

        [Fact]
        public void HelpListsTheOptions()
        {
            // Copied but not installed, then run by its relative name from the temp folder.
            File.Copy(typeof(Program).Assembly.Location, Path.Combine(stands.Folder, "KingDbReader.exe"));
            string output = stands.Run("KingDbReader.exe", "", "--help");
            Assert.Contains("--config", output);
            Assert.Contains("--limited", output);
            Assert.Contains("--webservices", output);
        }

        [Fact]
        public void StartLogsVersionAndMaskedConfigThenStopsAtTheLicence()
        {
            Install();
            Configure();
            // An order waits on the hub, so an empty OrderLocked at the end shows that the licence
            // refusal stopped the run before any order was sent.
            stands.Put("verkooporders", WebservicesTests.Orders);

            string output = stands.Run(Installed, "", "--webservices");

            // No release.exe exists here, so the licence server answers 404 for the latest
            // release.
            Assert.Contains("Geen nieuwe versie beschikbaar.", output);
            Assert.Contains("Geen geldige licentie gevonden voor", output);
            string log = stands.CustomerLog();
            Assert.Contains("info: Versie: 1.0.0.0", log);
            Assert.Contains("config_licensekey=" + Stands.Key, log);
            Assert.Contains("config_webservicespassword=*****", log);
            // Neither password appears in the log in any form; the web services one shows only as
            // asterisks.
            Assert.DoesNotContain("geheim", log);
            Assert.DoesNotContain("synchronisatie voltooid", log);
            Assert.Empty(stands.King.OrderLocked);
        }

        [Fact]
        public void StartInstallsOnlyANewerRelease()
        {
            Install();
            // An older release is not installed, and the installed version stays 1.0.0.0.
            Release(new Version(0, 5, 0, 0));
            Assert.Contains("Geen nieuwe versie beschikbaar.", stands.Run(Installed, ""));
            Assert.Equal(new Version(1, 0, 0, 0), VersionOf(Installed));

            Release(new Version(9, 0, 0, 0));
            // A newer release replaces the installed executable, while Previous keeps 1.0.0.0.
            Assert.Contains("King Database Reader heeft de update (9.0.0.0) geinstalleerd.", stands.Run(Installed, ""));
            Assert.Equal(new Version(9, 0, 0, 0), VersionOf(Installed));
            Assert.Equal(new Version(1, 0, 0, 0), VersionOf(Previous));

            Release(new Version(10, 0, 0, 0));
            Assert.Contains("King Database Reader heeft de update (10.0.0.0) geinstalleerd.", stands.Run(Previous, ""));
            Assert.Equal(new Version(10, 0, 0, 0), VersionOf(Installed));
        }

        public void Dispose()
        {
            stands.Dispose();
        }
    }
}
