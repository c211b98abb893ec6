/*
 * Installs or self-updates the executable on startup, then synchronises every config file in the
 * settings folder with a remote server. Main parses flags into static fields and handles install
 * or update. It counts the .ini files and then calls ProcessConfig once per file. Each config is
 * handled in one of three modes: order import through the webservices, the 2BA sync, or a
 * table-by-table export. The export uploads database rows as Base64Encode-wrapped XML and records
 * per-table cursor files under the license folder. All progress is also sent to the license server
 * through customerLog.
 */
using System;
using System.Data;
using System.Data.Odbc;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Reflection;
using System.Collections.Specialized;
using System.Globalization;
using System.Security.Cryptography;

namespace KingDbReader
{
    public partial class Program
    {

        /// <summary>
        /// The installed layout is fixed under one root: config holds the .ini files, UpdateData
        /// holds update.exe and previous.exe, and db holds one folder per license key.
        /// </summary>
        private const string settingsFolder = @"C:\Evbefen\KING-DatabaseReader\config";
        private const string programFilePath = @"C:\Evbefen\KING-DatabaseReader\KingDbReader.exe";
        private const string programFolderPath = @"C:\Evbefen\KING-DatabaseReader\";
        private const string updateFolderPath = @"C:\Evbefen\KING-DatabaseReader\UpdateData\";
        private const string dbFolderPath = @"C:\Evbefen\KING-DatabaseReader\db\";

        /// <summary>
        /// These flags are set once from the command-line arguments in Main and read by
        /// ProcessConfig for every config file.
        /// </summary>
        private static bool IsDebugMode = false;
        private static bool IsDevelopment = false;
        private static bool IsLimited = false;
        private static bool IsWebservices = false;
        private static bool Is2BA = false;
        /// <summary>
        /// Main turns this off unless there is exactly one .ini file, so the 20-round order loop
        /// only runs for a single configuration.
        /// </summary>
        private static bool enableWebservicesLoop = true;

        // Adres van de licentie- en updateserver, in te stellen met de omgevingsvariabele EVBEFEN_LICENSESERVER
        internal static string LicenseServer
        {
            get { return Environment.GetEnvironmentVariable("EVBEFEN_LICENSESERVER") ?? "https://licenseserver.vendor.example"; }
        }

        /// <summary>
        /// Startup order matters. Flags are parsed first, then install or update runs unless in
        /// development mode, and the configs are processed last. --config and --help exit before
        /// any of this.
        /// </summary>
        static void Main(string[] args)
        {
            // Make sure TLS 1.2 is enabled
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // This is the version of the running assembly, which can differ from the installed
            // copy compared during the update check below.
            String appVersion = Assembly.GetEntryAssembly().GetName().Version.ToString();

            Console.BackgroundColor = ConsoleColor.Black;
            Console.Clear();
            Console.ForegroundColor = ConsoleColor.Blue;

            Console.WriteLine("  _   _  ____   ______      _______ ");
            Console.WriteLine("| \\ | |/ __ \\ / __ \\ \\    / /_   _|");
            Console.WriteLine("|  \\| | |  | | |  | \\ \\  / /  | |  ");
            Console.WriteLine("| . ` | |  | | |  | |\\ \\/ /   | |  ");
            Console.WriteLine("| |\\  | |__| | |__| | \\  /   _| |_ ");
            Console.WriteLine("|_| \\_|\\____/ \\____/   \\/   |_____|");

            Console.WriteLine("");
            Console.WriteLine("EVBEFEN Connect / King Database Reader " + appVersion);
            Console.WriteLine("");
            Console.WriteLine("Website: https://vendor.example/");
            Console.WriteLine("E-mail:  support@vendor.example");
            Console.WriteLine("Auteurs:  Jan Jansen, Piet Pietersen");
            Console.WriteLine("");
            Console.WriteLine("-----------------------------------");
            Console.WriteLine("Options: --help, --config, --debug, --limited");
            Console.WriteLine("-----------------------------------");
            Console.WriteLine("");
            Console.ForegroundColor = ConsoleColor.White;

            // Element 0 of the command-line arguments is the path of the running executable, used
            // below to copy or move the program itself.
            String strExeFilePath = System.Environment.GetCommandLineArgs()[0];
            
            foreach (String str in args)
            {
                // --config and --help exit immediately, so any arguments after them are never
                // examined.
                if (str == "--config")
                {
                    UpdateConfig();
                    Environment.Exit(0);
                }
                else if (str == "--help")
                {
                    Help();
                    Environment.Exit(0);
                }
                else if (str == "--debug")
                {
                    IsDebugMode = true;
                }
                else if (str == "--development")
                {
                    // --development implies debug mode and skips both install and auto-update.
                    IsDevelopment = true;
                    IsDebugMode = true;
                }
                else if (str == "--limited")
                {
                    IsLimited = true;
                }
                else if (str == "--orders")
                {
                    // --orders and --webservices are aliases and set the same flag.
                    IsWebservices = true;
                }
                else if (str == "--webservices")
                {
                    IsWebservices = true;
                }
                else if (str == "--2ba")
                {
                    Is2BA = true;
                }
            }

            if (!IsDevelopment)
            {
                // If the installed executable is absent, this run counts as an install. The
                // program copies itself into place, waits for Enter, moves the launched copy to
                // previous.exe and exits without processing any config.
                if (!File.Exists(programFilePath))
                {
                    // King Database Reader is nog niet geinstalleerd, dit doen we nu
                    Directory.CreateDirectory(programFolderPath);
                    Directory.CreateDirectory(updateFolderPath);
                    Directory.CreateDirectory(settingsFolder);
                    File.Copy(strExeFilePath, programFilePath);

                    Console.WriteLine("EVBEFEN Connect is geinstalleerd op locatie: C:\\Evbefen\\KING-DatabaseReader\\KingDbReader.exe");
                    Console.ReadLine();

                    File.Delete(updateFolderPath + "previous.exe");
                    // The launched executable is moved away, so after installation only the copy
                    // under the install folder remains as the program.
                    File.Move(Environment.GetCommandLineArgs()[0], updateFolderPath + "previous.exe");
                    Environment.Exit(0);
                }
                else
                {
                    // Both versions default to 0.0. If the download or the version read fails, the
                    // two stay equal and the comparison below installs nothing.
                    Version currentAppVersion = new Version();
                    Version remoteAppVersion = new Version();
                    String strLatestVersion = "unknown";

                    Console.WriteLine("AUTOMATISCHE UPDATES\n\nVerbinding maken met update-server...");
                    try
                    {
                        // Any stale download is removed first, so the version read below always
                        // comes from this run's download.
                        File.Delete(updateFolderPath + "update.exe");
                        WebClient wcExe = new System.Net.WebClient();
                        wcExe.DownloadFile(LicenseServer + "/release/getLatest", updateFolderPath + "update.exe");

                        // The version is read from the assembly metadata of the files on disk, not
                        // from the running process.
                        String strCurrentVersion = AssemblyName.GetAssemblyName(programFilePath).Version.ToString();
                        strLatestVersion = AssemblyName.GetAssemblyName(updateFolderPath + "update.exe").Version.ToString();

                        currentAppVersion = new Version(strCurrentVersion);
                        remoteAppVersion = new Version(strLatestVersion);

                        Console.WriteLine("Geinstalleerde versie: " + strCurrentVersion);
                        Console.WriteLine("Nieuwste versie: " + strLatestVersion);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex);
                        Console.WriteLine("Update server niet beschikbaar.");
                    }

                    if (currentAppVersion < remoteAppVersion)
                    {
                        Console.WriteLine("Update gevonden, installeren...");

                        File.Delete(updateFolderPath + "previous.exe");
                        // The current executable is kept as previous.exe before the new build is
                        // copied into its place. The running process keeps executing the old code,
                        // and the new version takes effect on the next start.
                        File.Move(programFilePath, updateFolderPath + "previous.exe");

                        File.Copy(updateFolderPath + "update.exe", programFilePath);
                        Console.WriteLine("King Database Reader heeft de update (" + strLatestVersion + ") geinstalleerd.");
                    }
                    else
                    {
                        Console.WriteLine("Geen nieuwe versie beschikbaar.");
                    }

                    Console.WriteLine("");
                    Console.WriteLine("-----------------------------------------------------");
                    Console.WriteLine("");
                }
            }
            else
            {
                Console.WriteLine("\n\nDevelopment mode, update and/or install skipped.\n\n");
            }

            // Make sure TLS 1.2 is enabled
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // Als er meerdere configuratie-bestanden zijn, schakel enableWebservicesLoop uit
            int configurations = 0;
            // Only files matching *.ini in the settings folder count. Zero or two or more files
            // disable the order loop.
            foreach (var item in Directory.EnumerateFiles(settingsFolder, "*.ini"))
            {
                configurations++;
            }
            if (configurations != 1)
            {
                enableWebservicesLoop = false;
            }

            // Parse de ini-configuratie bestanden en verwerk deze
            foreach (String settingsFilePath in Directory.EnumerateFiles(settingsFolder, "*.ini"))
            {
                ProcessConfig(settingsFilePath);
            }

            if (IsDevelopment)
            {
                Console.ReadLine();
            }
        }

        /// <summary>
        /// Handles one config file from start to finish. It loads the config, logs the version and
        /// the masked config text, and checks the license before doing anything else. It then runs
        /// exactly one mode: webservices if that flag is set, otherwise 2BA, otherwise the table
        /// export. Any exception ends this file's processing and is printed.
        /// </summary>
        private static void ProcessConfig(string settingsFilePath)
        {
            Boolean updateImages = false;
            Boolean updateVrImages = false;
            Boolean updateVrFiles = false;
            int totalRows = 0;
            // Tables are exported in pages of 50 rows by default. tabFactuurRegel uses 150, and
            // this value is reset for each table line.
            int defaultRowsPerRequest = 50;
            int requests = 1;
            int rowsPerRequest = defaultRowsPerRequest;

            try
            {
                if (IsDebugMode)
                    Console.Write("Configuratiebestand laden... " + settingsFilePath + "\n\n");

                ConfigModel config = ConfigReader.ReadConfig(settingsFilePath);

                String appVersion = AssemblyName.GetAssemblyName(programFilePath).Version.ToString();
                customerLog(config.LicenseKey, "info", "Versie: " + appVersion);

                String configText = File.ReadAllText(@settingsFilePath, Encoding.UTF8);
                // Every occurrence of the database and webservice passwords is replaced by
                // asterisks before the config text is sent to the customer log. Empty passwords
                // are skipped, because replacing an empty string is not allowed.
                if (!String.IsNullOrEmpty(config.Password))
                    configText = configText.Replace(config.Password, "*****");
                if (!String.IsNullOrEmpty(config.WebServicesPassword))
                    configText = configText.Replace(config.WebServicesPassword, "*****");
                customerLog(config.LicenseKey, "config", configText);

                // The license server must answer exactly "OK" for this license key and report URL.
                // Otherwise the config is skipped.
                Boolean licenseIsValid = IsLicenseValid(config.LicenseKey, config.ReportURL);
                if (!licenseIsValid)
                {
                    Console.WriteLine("Geen geldige licentie gevonden voor " + settingsFilePath + "\n\n");
                    return;
                }

                // Maak db map en submappen , {licentie}/db/.
                if (!Directory.Exists(dbFolderPath + @"\" + config.LicenseKey + "")) { Directory.CreateDirectory(dbFolderPath + @"\" + config.LicenseKey + ""); }
                if (!Directory.Exists(dbFolderPath + @"\" + config.LicenseKey + @"\images")) { Directory.CreateDirectory(dbFolderPath + @"\" + config.LicenseKey + @"\images"); }
                if (!Directory.Exists(dbFolderPath + @"\" + config.LicenseKey + @"\files")) { Directory.CreateDirectory(dbFolderPath + @"\" + config.LicenseKey + @"\files"); }

                if (IsDebugMode)
                    Console.Write("Klaar met laden van configuratie bestand. " + settingsFilePath + "\n");

                // The modes are exclusive: the webservices flag wins over --2ba, and the table
                // export runs only when neither flag is set.
                if (IsWebservices)
                {
                    if (enableWebservicesLoop)
                    {
                        // This runs up to 20 rounds with a 2.5 second pause after each, so at
                        // least 50 seconds of waiting in total. Each round imports at most one
                        // order, because webservices returns after the first created order.
                        for (int k = 1; k <= 20; k++)
                        {
                            int orderNumber = webservices(config.WebServicesPort, config.WebServicesAdministration, config.WebServicesPassword, config.UpdateURL, config.LicenseKey);

                            // If more than 0 orders are found, send them to the ConnectHub
                            if (orderNumber > 0)
                            {
                                String strResult = "<?xml version=\"1.0\" ?><export_tables>";
                                // The trailing argument is a WHERE clause applied to the table
                                // read, here restricting it to the newly created order.
                                strResult += ReadTableAsStringFromDatabase(config.Database, config.Username, config.Password, "tabOrderKop", config.LicenseKey, IsDebugMode, 0, 0, false, "WHERE OrkNummer = " + orderNumber);
                                strResult += "</export_tables>";

                                using (WebClient wb1 = new WebClient())
                                {
                                    NameValueCollection data1 = new NameValueCollection();
                                    data1["xml"] = Base64Encode(strResult);

                                    wb1.UploadValues(config.ReportURL + "?key=" + config.LicenseKey, "POST", data1);
                                    customerLog(config.LicenseKey, "Sync", "Nieuwe orderkop opgehaald");
                                }

                                strResult = "<?xml version=\"1.0\" ?><export_tables>";
                                // Order lines are found through the header's GID, looked up by
                                // order number in a subquery.
                                strResult += ReadTableAsStringFromDatabase(config.Database, config.Username, config.Password, "tabOrderRegel", config.LicenseKey, IsDebugMode, 0, 0, false, "WHERE OrrOrkGid = (SELECT OrkGid FROM kingSystem.tabOrderKop WHERE OrkNummer = " + orderNumber + ")");
                                strResult += "</export_tables>";

                                using (WebClient wb1 = new WebClient())
                                {
                                    NameValueCollection data1 = new NameValueCollection();
                                    data1["xml"] = Base64Encode(strResult);

                                    wb1.UploadValues(config.ReportURL + "?key=" + config.LicenseKey, "POST", data1);
                                    customerLog(config.LicenseKey, "Sync", "Nieuwe orderregels opgehaald");
                                }
                            }

                            customerLog(config.LicenseKey, "Info", "Webservices synchronisatie voltooid (" + k + " van 20)");

                            System.Threading.Thread.Sleep(2500);
                        }
                    }
                    else
                    {
                        // With zero or several configs, the order import runs once, with no loop
                        // and no follow-up upload of the order tables.
                        webservices(config.WebServicesPort, config.WebServicesAdministration, config.WebServicesPassword, config.UpdateURL, config.LicenseKey);
                        customerLog(config.LicenseKey, "Info", "Webservices synchronisatie voltooid");
                    }
                }
                else if (Is2BA)
                {
                    process2ba(config.WebServicesPort, config.WebServicesAdministration, config.WebServicesPassword, config.UpdateURL, config.LicenseKey, config.ImageFolder);
                    customerLog(config.LicenseKey, "Info", "Webservices t.b.v. 2BA synchronisatie voltooid");
                }
                else
                {
                    Boolean fullSync = false;
                    Console.Write("\nVerwerken van " + settingsFilePath + "\n");

                    // Ask the website if we need to do a full syncronisation in stead of incremental
                    string syncStatus = new WebClient().DownloadString(config.RequestURL + "?key=" + config.LicenseKey + "&check_fullsync=1");
                    // Only the exact answer "1" requests a full sync. Any other text, including an
                    // empty one, means an incremental sync.
                    if (syncStatus == "1")
                    {
                        fullSync = true;
                        Console.WriteLine("Volledige synchronisatie aangevraagd");

                        // Delete the previous last-export-cursors
                        DirectoryInfo di = new DirectoryInfo(dbFolderPath + config.LicenseKey);
                        // All cursor files and subfolders for this license are deleted so that no
                        // table keeps a previous position. The images and files folders are
                        // recreated right after.
                        foreach (FileInfo file in di.GetFiles())
                        {
                            file.Delete();
                        }
                        foreach (DirectoryInfo subDirectory in di.GetDirectories())
                        {
                            subDirectory.Delete(true);
                        }

                        Directory.CreateDirectory(dbFolderPath + @"\" + config.LicenseKey + @"\images");
                        Directory.CreateDirectory(dbFolderPath + @"\" + config.LicenseKey + @"\files");
                    }
                    else
                    {
                        Console.WriteLine("Incrementele synchronisatie aangevraagd");
                    }

                    // Ask the website to send us all the requests + rows per request defined remotely
                    String response = "";
                    String Result = "";
                    // The server returns one line per table in the form "table,cursor", where the
                    // cursor is either "AUTO" or a start value. Empty lines are skipped, and a
                    // line without a comma throws at index 1, which ends this config through the
                    // outer catch.
                    string[] responseLines = new WebClient().DownloadString(config.RequestURL + "?key=" + config.LicenseKey).Split('\n');

                    foreach (String responseLine in responseLines)
                    {
                        if (responseLine != "")
                        {
                            string[] splitResponseLine = responseLine.Split(',');
                            string dbTable = splitResponseLine[0];

                            // Set custom last-export cursors, if provided
                            if (splitResponseLine[1] != "AUTO")
                            {
                                Console.WriteLine(splitResponseLine[0] + " updaten vanaf " + splitResponseLine[1]);
                                File.WriteAllText(dbFolderPath + config.LicenseKey + "\\" + dbTable.Trim() + ".db", splitResponseLine[1]);
                            }

                            rowsPerRequest = defaultRowsPerRequest;
                            if (dbTable == "tabFactuurRegel")
                            {
                                rowsPerRequest = 150;
                            }

                            customerLog(config.LicenseKey, "Inlezen tabel", dbTable);

                            // These three names are markers rather than tables. They only set
                            // flags, and their uploads run after every table line has been
                            // handled.
                            if (dbTable == "EVBEFEN_IMAGES")
                            {
                                // Images kunnen pas uit de db worden bevraagd als de andere tabellen al bekend zijn op de webserver
                                updateImages = true;
                            }
                            else if (dbTable == "EVBEFEN_VR_IMAGES")
                            {
                                updateVrImages = true;
                            }
                            else if (dbTable == "EVBEFEN_VR_FILES")
                            {
                                updateVrFiles = true;
                            }
                            else
                            {
                                // Check if we need to read in more than 1 request
                                requests = 1;
                                // With the count flag set, the read returns the table's row count
                                // as text, which is converted here to decide on paging.
                                totalRows = Convert.ToInt32(ReadTableAsStringFromDatabase(config.Database, config.Username, config.Password, dbTable.Trim(), config.LicenseKey, IsDebugMode, 0, 0, true, ""));

                                Console.WriteLine("-- " + totalRows + " records gevonden voor " + dbTable.Trim());

                                if (totalRows > rowsPerRequest)
                                {
                                    // For 120 rows at 50 per request, 120 / 50 = 2.4, which rounds
                                    // up to 3 requests. With 50 rows or fewer, requests stays 1
                                    // and the single-request branch runs.
                                    requests = Convert.ToInt32(Math.Ceiling(Convert.ToDouble(totalRows) / Convert.ToDouble(rowsPerRequest)));
                                }
                                if (requests == 1)
                                {
                                    Console.Write("Inlezen van '" + dbTable.Trim() + "'...");
                                    Result = "<?xml version=\"1.0\" ?><export_tables>";
                                    Result += ReadTableAsStringFromDatabase(config.Database, config.Username, config.Password, dbTable.Trim(), config.LicenseKey, IsDebugMode, 0, 0, false, "");
                                    Console.Write(" gereed.\n");
                                    Result += "</export_tables>";

                                    using (var wb = new WebClient())
                                    {
                                        var data = new NameValueCollection();
                                        data["xml"] = Base64Encode(Result);

                                        var response2 = wb.UploadValues(config.ReportURL + "?key=" + config.LicenseKey, "POST", data);
                                        response = Encoding.UTF8.GetString(response2);

                                        Console.WriteLine(response);
                                        Console.WriteLine("Data uit '" + dbTable.Trim() + "' gesynchroniseerd (single request)");
                                        customerLog(config.LicenseKey, "Sync", "Data uit '" + dbTable.Trim() + "' gesynchroniseerd (single request)");
                                    }

                                    try
                                    {
                                        DateTime now = DateTime.Now;
                                        // The cursor is stored as local time minus two hours in
                                        // sortable "s" format, so at 14:30 the file holds 12:30 of
                                        // the same day. A failure to write is only logged.
                                        File.WriteAllText(dbFolderPath + config.LicenseKey + "\\" + dbTable.Trim() + ".db", now.AddMinutes(-120).ToString("s"));
                                    }
                                    catch (Exception ex)
                                    {
                                        customerLog(config.LicenseKey, "Error", ex.ToString());
                                    }
                                }
                                else
                                {
                                    int skipRowsMultiple = 0;
                                    // Met --limited alleen het eerste request (rowsPerRequest rijen) versturen
                                    for (int x = 1; x <= (IsLimited ? 1 : requests); x++)
                                    {
                                        // The offset grows by one page per request, so request 3
                                        // at 50 rows skips 100 rows.
                                        skipRowsMultiple = rowsPerRequest * (x - 1);
                                        Console.Write("Inlezen van '" + dbTable.Trim() + "' (request " + x + " van " + requests + ")...");
                                        Result = "<?xml version=\"1.0\" ?><export_tables>";
                                        Result += ReadTableAsStringFromDatabase(config.Database, config.Username, config.Password, dbTable.Trim(), config.LicenseKey, IsDebugMode, rowsPerRequest, skipRowsMultiple, false, "");
                                        Console.Write(" gereed.\n");

                                        Result += "</export_tables>";
                                        using (var wb = new WebClient())
                                        {
                                            var data = new NameValueCollection();
                                            data["xml"] = Base64Encode(Result);

                                            var response2 = wb.UploadValues(config.ReportURL + "?key=" + config.LicenseKey, "POST", data);
                                            response = Encoding.UTF8.GetString(response2);

                                            Console.WriteLine(response);
                                            Console.WriteLine("Data uit '" + dbTable.Trim() + "' gesynchroniseerd (request " + x + " van " + requests + ")");
                                            customerLog(config.LicenseKey, "Sync", "Data uit '" + dbTable.Trim() + "' gesynchroniseerd (request " + x + " van " + requests + ")");
                                        }
                                    }

                                    try
                                    {
                                        DateTime now = DateTime.Now;
                                        File.WriteAllText(dbFolderPath + config.LicenseKey + "\\" + dbTable.Trim() + ".db", now.AddMinutes(-120).ToString("s"));
                                    }
                                    catch (Exception ex)
                                    {
                                        customerLog(config.LicenseKey, "Error", ex.ToString());
                                    }
                                }
                            }

                            // Ook het bestand uitlezen met de id's, en dat ook naar de server sturen
                            Result = getAllIdsFromTable(config.Database, config.Username, config.Password, dbTable.Trim(), config.LicenseKey, IsDebugMode, 0, 0, false);
                            Console.Write(" gereed.\n");

                            // Send ID list to ConnectHub
                            if (Result != "")
                            {
                                Result = "<?xml version=\"1.0\" ?><export_tables>" + Result + "</export_tables>";

                                using (WebClient wb1 = new WebClient())
                                {
                                    NameValueCollection data1 = new NameValueCollection();
                                    data1["xml"] = Base64Encode(Result);

                                    // The same report URL receives the ID list, marked with
                                    // mode=idList, as a separate upload from the row data.
                                    var response2 = wb1.UploadValues(config.ReportURL + "?mode=idList&key=" + config.LicenseKey, "POST", data1);
                                    response = Encoding.UTF8.GetString(response2);

                                    Console.WriteLine(response);
                                    Console.WriteLine("ID's uit '" + dbTable.Trim() + "' gesynchroniseerd (single request)");
                                    customerLog(config.LicenseKey, "Sync", "ID's uit '" + dbTable.Trim() + "' gesynchroniseerd (single request)");
                                }
                            }
                        }
                    }

                    if (updateImages)
                    {
                        // The cursor timestamp is taken before the push starts, so items changed
                        // during the push still fall inside the next sync's window. The file is
                        // written only if the push did not throw.
                        DateTime now = DateTime.Now;
                        String nowStr = now.AddMinutes(-120).ToString("s");
                        customerLog(config.LicenseKey, "Info", "Images synchroniseren");
                        PushAllImages(config.Database, config.Username, config.Password, config.ImageFolder, config.ReportURL, config.LicenseKey, IsDebugMode, fullSync);

                        File.WriteAllText(dbFolderPath + config.LicenseKey + @"\EVBEFEN_IMAGES.db", nowStr);
                    }
                    if (updateVrImages)
                    {
                        DateTime now = DateTime.Now;
                        String nowStr = now.AddMinutes(-120).ToString("s");
                        customerLog(config.LicenseKey, "Info", "VR Images synchroniseren");
                        PushAllVrijeRubriekImages(config.Database, config.Username, config.Password, config.ImageFolder, config.ReportURL, config.LicenseKey, IsDebugMode, fullSync);

                        File.WriteAllText(dbFolderPath + config.LicenseKey + @"\EVBEFEN_VR_IMAGES.db", nowStr);
                    }
                    if (updateVrFiles)
                    {
                        DateTime now = DateTime.Now;
                        String nowStr = now.AddMinutes(-120).ToString("s");
                        customerLog(config.LicenseKey, "Info", "VR Bestanden synchroniseren");
                        PushAllVrijeRubriekBestanden(config.Database, config.Username, config.Password, config.ImageFolder, config.ReportURL, config.LicenseKey, IsDebugMode, fullSync);

                        File.WriteAllText(dbFolderPath + config.LicenseKey + @"\EVBEFEN_VR_FILES.db", nowStr);
                    }

                    customerLog(config.LicenseKey, "Info", "Synchronisatie voltooid");
                }
            }
            catch (Exception ex)
            {
                // Any failure, whether network, database, file or a malformed server line, stops
                // the rest of this config and is printed, and Main moves on to the next file.
                Console.WriteLine(ex);
            }

            if (IsDebugMode)
                Console.Write("Klaar met verwerken van configuratie bestand. " + settingsFilePath);
        }


        /// <summary>
        /// Posts a key and value under a license key to the license server's customer log. It
        /// always returns true, and an upload failure is not caught here, so it surfaces in the
        /// caller.
        /// </summary>
        private static bool customerLog(String license, String key, String value)
        {
            using (WebClient wb = new WebClient())
            {
                var data = new NameValueCollection();
                data["metadata_license_key"] = license;
                data["key"] = key;
                data["value"] = value;
                wb.UploadValues(LicenseServer + "/license/addCustomerLog", "POST", data);
            }

            return true;
        }

        /// <summary>
        /// Returns the SHA-1 of the UTF-8 bytes as 40 lowercase hex characters, with the dashes
        /// from BitConverter removed.
        /// </summary>
        private static string sha1(string text)
        {
            using (SHA1 hasher = SHA1.Create())
            {
                return BitConverter.ToString(hasher.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLower();
            }
        }

        // Laat de Evbefen WebServiceConnector weten welk King nummer een item heeft gekregen
        private static void sendUpdate(string updateURL, string type, int evbefenId, int kingId)
        {
            // The update URL already carries "?key=...", so these parameters are appended with
            // "&". The response is ignored.
            new WebClient().DownloadString(updateURL + "&request=update&type=" + type + "&evbefen_id=" + evbefenId + "&king_id=" + kingId);
        }

        // De nieuwste regels uit een Windows event log, een regel per melding
        private static string getEventLog(string logName)
        {
            String output = "";
            EventLog eventLog = new EventLog(logName);
            int count = eventLog.Entries.Count;
            // This walks from the newest entry backwards and stops after 50. With 200 entries,
            // indices 199 down to 150 are read, and with 30 entries all 30 are read.
            for (int i = count - 1; i >= 0 && i >= count - 50; i--)
            {
                EventLogEntry entry = eventLog.Entries[i];
                output += entry.TimeGenerated.ToString("s") + " " + entry.EntryType + " " + entry.Source + ": " + entry.Message + "\n";
            }
            return output;
        }

        private static Boolean IsLicenseValid(String configLicenseKey, String configReportURL)
        {
            try
            {
                // The report URL passes through Base64Encode so it can sit inside the path. A
                // network error also yields false, so an unreachable server counts as an invalid
                // license.
                return new WebClient().DownloadString(LicenseServer + "/license/check/" + configLicenseKey + "/" + Base64Encode(configReportURL)) == "OK" ? true : false;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Er kon geen verbinding tot stand worden gebracht met de licentieserver");
                return false;
            }
        }

        /// <summary>
        /// Lists the user tables from the system catalog with their row count, column count and
        /// comma-separated column names, formatted as "name: value" lines. Empty values are left
        /// out except the table name. Any connection or read error returns the exception text
        /// instead of the listing.
        /// </summary>
        private static String getDatabaseInfo(String configDatabase, String configUsername, String configPassword, Boolean debugMode)
        {
            String output = "";

            try
            {
                OdbcConnection DbConnection = new OdbcConnection("ODBC; Driver=Sybase SQL Anywhere 17;Dsn=" + configDatabase + ";uid=" + configUsername + ";pwd=" + configPassword + ";");
                DbConnection.Open();
                OdbcCommand DbCommand = DbConnection.CreateCommand();

                DbCommand.CommandText = "select t.table_name, t.count rows, count(*) cols,\r\n" +
                                        "list(c.column_name order by c.column_id) col_list\r\n" +
                                        "from systable t\r\n" +
                                        "left outer join syscolumn c on c.table_id = t.table_id\r\n" +
                                        "where t.creator = 1\r\n" +
                                        "group by t.table_name, t.count\r\n" +
                                        "order by 1";
                OdbcDataReader DbReader = DbCommand.ExecuteReader();

                int count = DbReader.FieldCount;
                String[] colname = new String[count];

                for (int i = 0; i < count; i++)
                {
                    colname[i] = DbReader.GetName(i);
                }

                while (DbReader.Read())
                {
                    for (int x = 0; x < count; x++)
                    {
                        String result = "";

                        try
                        {
                            result = DbReader.GetString(x);
                        }
                        catch (Exception ex)
                        {
                            return ex.ToString();
                        }

                        // Column 0 is the table name and is always printed, so each table keeps a
                        // header line even when its other values are empty.
                        if (result.Length > 0 || x == 0)
                        {
                            output = output + colname[x] + ": " + result + "\n";
                        }
                    }
                }
                output += "\n";
            }
            catch (Exception ex)
            {
                return ex.ToString();
            }

            return output;
        }

        /// <summary>
        /// Exports only the ID column of a known table as XML for the ID-list upload. The table
        /// name is mapped to its ID column, and unknown names return an empty string without
        /// touching the database.
        /// </summary>
        private static String getAllIdsFromTable(String configDatabase, String configUsername, String configPassword, String dbTable, String licenseKey, Boolean debugMode, int requestRows, int skipRows, Boolean getCount)
        {
            String output = "";

            try
            {
                // We have to select the ID from the table
                String dbTableId = "";

                switch (dbTable)
                {
                    case "tabAdres":
                        dbTableId = "AdrGid";
                        break;
                    case "tabArtikel":
                        dbTableId = "ArtGid";
                        break;
                    case "tabArtikelEan":
                        dbTableId = "ArtEanGid";
                        break;
                    case "tabArtikelTeksten":
                        dbTableId = "ArtTekstGid";
                        break;
                    case "tabBtw":
                        dbTableId = "BtwCode";
                        break;
                    case "tabDebiteurGroepen":
                        dbTableId = "DebGrpGid";
                        break;
                    case "tabFunctieContact":
                        dbTableId = "FnCode";
                        break;
                    case "tabLand":
                        dbTableId = "LndGid";
                        break;
                    case "tabMagazijn":
                        dbTableId = "MagGid";
                        break;
                    case "tabNaw":
                        dbTableId = "NawGid";
                        break;
                    case "tabNawFile":
                        dbTableId = "NawFilGid";
                        break;
                    case "tabOpbrengstGroep":
                        dbTableId = "OpbrGrpGId";
                        break;
                    case "tabOrderKop":
                        dbTableId = "OrkGid";
                        break;
                    case "tabOrderRegel":
                        dbTableId = "OrrGid";
                        break;
                    case "tabPrijsAfspraak":
                        dbTableId = "PraGid";
                        break;
                    case "tabRelatie":
                        dbTableId = "RelGid";
                        break;
                    case "tabStaffelKop":
                        dbTableId = "StfKopGid";
                        break;
                    case "tabStaffelRegel":
                        dbTableId = "StfRglGid";
                        break;
                    case "tabTaal":
                        dbTableId = "TaalGid";
                        break;
                    case "tabValuta":
                        dbTableId = "ValNummer";
                        break;
                    case "tabVerkoopEenheid":
                        dbTableId = "VkeGid";
                        break;
                    case "tabVertegenwoordiger":
                        dbTableId = "VtgCode";
                        break;
                    case "tabVrART000000":
                        dbTableId = "VrART000000RecordId";
                        break;
                    case "tabVrijeRubrieken":
                        dbTableId = "VrGid";
                        break;
                    case "tabVrijeRubriekenGroep":
                        dbTableId = "vrgrpGid";
                        break;
                    case "tabVrNAW001001":
                        dbTableId = "VrNAW001001RecordId";
                        break;

                    case "tabArtikelLeverancier":
                        dbTableId = "ArtLevGid";
                        break;
                    case "tabArtikelLeverancierDetail":
                        dbTableId = "AldGid";
                        break;
                    case "tabFactuurAdres":
                        dbTableId = "faGid";
                        break;
                    case "tabFactuurBtwRegel":
                        dbTableId = "fbrGid";
                        break;
                    case "tabFactuurExtraRegel":
                        dbTableId = "ferGid";
                        break;
                    case "tabFactuurKop":
                        dbTableId = "fkGid";
                        break;
                    case "tabFactuurReferentie":
                        dbTableId = "frefGid";
                        break;
                    case "tabFactuurRegel":
                        dbTableId = "frGid";
                        break;

                    case "tabArtikelPartij":
                        dbTableId = "ArtPartijGid";
                        break;

                    case "tabFileOfNaw":
                        dbTableId = "FonGid";
                        break;
                    case "vwVoorraadAantallenKlein":
                        dbTableId = "calcArtGid";
                        break;
                    case "tabFactuurColli":
                        dbTableId = "FclGid";
                        break;
                    case "tabOrderColli":
                        dbTableId = "OrclGid";
                        break;
                    default:
                        dbTableId = "";
                        break;
                }

                // An unmapped table, including the marker names from the server list, stops here
                // and yields an empty result.
                if (dbTableId == "")
                {
                    return "";
                }

                DataSet dSet = new DataSet(dbTable);

                using (OdbcConnection conn = new OdbcConnection("ODBC; Driver=Sybase SQL Anywhere 17;Dsn=" + configDatabase + ";uid=" + configUsername + ";pwd=" + configPassword + ";"))
                {

                    try
                    {
                        // Each ID column is aliased to "id", so every table's XML uses the same
                        // element name for its values.
                        OdbcDataAdapter adapt = new OdbcDataAdapter("SELECT " + dbTableId + " AS id FROM KingSystem." + dbTable, conn);
                        conn.Open();
                        adapt.Fill(dSet);
                        conn.Close();

                        // GetXml wraps the rows in an element named after the table, because the
                        // DataSet is created with that name. Fill puts each row into its default
                        // table named "Table".
                        output += dSet.GetXml();
                    }
                    catch (Exception ex)
                    {
                        // A query failure is only printed, and the method then returns whatever
                        // output holds, which is empty at that point.
                        Console.WriteLine(ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return string.Empty;
            }
            return output;
        }
    }
}
