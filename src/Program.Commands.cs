/*
 * Provides the console commands: a help screen, an interactive wizard that writes settings as
 * key=value lines to a config file, and a manual release of an order lock through the King
 * WebServices connector. The wizard encrypts both passwords with Cryptor before saving, and
 * releaseLockManual decrypts its password argument, so it expects that password in the same
 * encrypted form the wizard stores.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Drawing.Imaging;
using System.IO;
using System.Web.Script.Serialization;
using System.Web;

namespace KingDbReader
{
    public partial class Program
    {
        /// <summary>
        /// Only prints the option list; it reads no arguments and changes no state.
        /// </summary>
        private static void Help()
        {
            System.Console.WriteLine("Gelukkig is deze software niet zo ingewikkeld :-) maar een paar opties: ");
            System.Console.WriteLine("");
            System.Console.WriteLine("    --debug           Indien je meer informatie over het proces nodig hebt (en/of foutmeldingen)");
            System.Console.WriteLine("    --config          Voor het configureren van de software m.b.v. een wizard");
            System.Console.WriteLine("    --limited         Het aantal teruggegeven producten limiteren tot 50");
            System.Console.WriteLine("    --webservices     Het afhandelen van webservice requests (orders toevoegen e.d.)");
            System.Console.WriteLine("    --help            Daarmee kom je weer hier terecht :-)");
            System.Console.WriteLine("");
        }

        /// <summary>
        /// Questions are asked in a fixed order and each answer is appended as one key=value line
        /// without validation, so empty or malformed answers are saved as typed.
        /// </summary>
        private static void UpdateConfig()
        {
            List<string> lines = new List<string>();
            Console.WriteLine("Geef configuratie op");
            Console.WriteLine("=========================");
            Console.WriteLine("Hoe heet de config file (Type de .ini extensie erbij. Bijvoorbeeld: settings.ini)");
            // The name is joined to settingsFolder by Path.Combine, so settings.ini becomes
            // settingsFolder\settings.ini, while a rooted path typed here replaces the folder
            // entirely.
            string configFileName = Console.ReadLine();
            Console.WriteLine("Hoe heet de KING database (meestal KingDataDigger_[naam])?");
            string db = Console.ReadLine();
            lines.Add("config_database=" + db);

            Console.WriteLine("Wat is de gebruikersnaam van de database?");
            string username = Console.ReadLine();
            lines.Add("config_username=" + username);

            Console.WriteLine("Wat is het wachtwoord van de database?");
            string password = Console.ReadLine();
            // Only the two passwords are encrypted; every other value is written as plain text.
            lines.Add("config_password=" + Cryptor.EncryptString(password));

            Console.WriteLine("Wat is de Request URL (inclusief http(s)://)?");
            string url = Console.ReadLine();
            lines.Add("config_requesturl=" + url);

            Console.WriteLine("Wat is de Report URL (inclusief http(s)://)?");
            string reporturl = Console.ReadLine();
            lines.Add("config_reporturl=" + reporturl);

            Console.WriteLine("Wat is de Update URL? (inclusief http(s)://)?");
            string updateurl = Console.ReadLine();
            lines.Add("config_updateurl=" + updateurl);

            Console.WriteLine("Wat is je License Key?");
            string licensekey = Console.ReadLine();
            lines.Add("config_licensekey=" + licensekey);

            Console.WriteLine("Wat is het lokale pad waar de afbeeldingen zijn opgeslagen (C:\\...)?");
            string imagefolder = Console.ReadLine();
            lines.Add("config_imagefolder=" + imagefolder);

            Console.WriteLine("Wat is de poort waarop de King WebServices draaien (meestal 8080)?");
            // Kept as raw text; a non-numeric port is not rejected here.
            string wsport = Console.ReadLine();
            lines.Add("config_webservicesport=" + wsport);

            Console.WriteLine("Wat is de naam van de administratie (bijvoorbeeld DemoArt)?");
            string wsadmin = Console.ReadLine();
            lines.Add("config_webservicesadministration=" + wsadmin);

            Console.WriteLine("Wat is het wachtwoord van de King WebServices?");
            string wspass = Console.ReadLine();
            lines.Add("config_webservicespassword=" + Cryptor.EncryptString(wspass));

            // Lines are collected in memory and written in one call at the end, so a wizard
            // aborted earlier leaves no file behind, while finishing it overwrites any existing
            // file of that name.
            System.IO.File.WriteAllLines(Path.Combine(settingsFolder, configFileName), lines);
            Console.Write("Configuratie opgeslagen\n");
        }

        /// <summary>
        /// WebServicesPassword must be the encrypted config value, since it is decrypted before
        /// use; UpdateURL is only printed. Returns true once orderReleaseLock returns, and any
        /// exception from the connector propagates to the caller.
        /// </summary>
        public static bool releaseLockManual(string WebServicesPort, string WebServicesAdministration, string WebServicesPassword, string UpdateURL, int order_id)
        {
            WebserviceConnector webservice = new WebserviceConnector(WebServicesPort, WebServicesAdministration, Cryptor.DecryptString(WebServicesPassword));

            // Only the port is passed to the connector, and the message reports it as localhost.
            Console.WriteLine("King WebServices: localhost:" + WebServicesPort);
            Console.WriteLine("Evbefen WebServiceConnector: " + UpdateURL);
            webservice.orderReleaseLock( order_id );
            Console.WriteLine("Lock op " + order_id + " opgeheven.");

            return true;
        }
    }
}
