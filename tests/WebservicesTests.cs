/*
 * Calls the reader's order, lock-release and product import routines in process against the web
 * services stub. The hub serves their input files by name and records each request=update line
 * they send back. Each test gets a new Stands, so the stub's order and supplier counters start
 * again and the first order is number 1. The assertions read the stub's in-memory Added,
 * OrderLines and OrderLocked maps, and the hub's updates.txt, where each record the routines
 * created is paired with its shop id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace KingDbReader.Tests
{
    public class WebservicesTests : IDisposable
    {
        /// <summary>
        /// One shop order with an article line and a text line; both lines are expected at the web
        /// services, but only the article line's shop id in the updates. StartTests uses it too.
        /// </summary>
        public const string Orders = "{\"orders\":[{\"order\":{\"DebiteurNummer\":1001,\"Referentie\":\"Web 55\"},\"metadata\":{\"evbefen_order_id\":\"55\"},\"products\":["
            + "{\"orderregel\":{\"RegelSoort\":\"ART\",\"ArtikelNummer\":\"A-001\",\"Aantal\":2},\"metadata\":{\"evbefen_orderproduct_id\":\"77\"}},"
            + "{\"orderregel\":{\"RegelSoort\":\"TXT\",\"Tekst\":\"Graag bellen\"},\"metadata\":{\"evbefen_orderproduct_id\":\"78\"}}]}]}";
        private readonly Stands stands = new Stands();
        private readonly string updateURL = Stands.HubURL + "update";

        [Fact]
        public void OrderFromTheHubReachesKingWithItsLinesAndUnlocked()
        {
            stands.Put("verkooporders", Orders);

            // The token goes in encrypted, while the stub compares the header with its plain
            // token, so the call only passes if the reader sends the decrypted text.
            int order = Program.webservices(Stands.KingPort, "DemoArt", Cryptor.EncryptString("geheim"), updateURL, Stands.Key);

            Assert.Equal(1, order);
            // Both lines reached order 1 in their given order, and the order ends unlocked.
            Assert.Equal(new object[] { "ART", "TXT" }, stands.King.OrderLines[1].Select(line => line["RegelSoort"]));
            Assert.False(stands.King.OrderLocked[1]);
            string updates = stands.Updates();
            Assert.Contains("key=" + Stands.Key + "&request=update&type=order&evbefen_id=55&king_id=1\n", updates);
            Assert.Contains("type=orderproduct&evbefen_id=77&king_id=1\n", updates);
            Assert.DoesNotContain("evbefen_id=78", updates);
        }

        [Fact]
        public void OrderThatKingRefusesIsReportedWithTheEventLog()
        {
            // Points Mono's EventLog at a file store in the temp folder, then writes an error
            // entry that the reader is expected to copy into its report.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(stands.Folder, "eventlog"));
            EventLog.CreateEventSource("KingWebServices", "Application");
            EventLog.WriteEntry("KingWebServices", "Order kon niet worden opgeslagen", EventLogEntryType.Error);
            stands.Put("verkooporders", Orders);

            // A wrong token makes the stub answer 401 with Status 1, so no order is made and the
            // reader returns 0.
            int order = Program.webservices(Stands.KingPort, "DemoArt", Cryptor.EncryptString("fout"), updateURL, Stands.Key);

            Assert.Equal(0, order);
            Assert.Empty(stands.King.OrderLocked);
            // The failed order is still reported, with id 0, and the log holds the stub's raw
            // answer and the event log entry.
            Assert.Contains("type=order&evbefen_id=55&king_id=0\n", stands.Updates());
            string log = stands.CustomerLog();
            Assert.Contains("Error bij toevoegen order: [{\"Status\":1,\"FoutCode\":401", log);
            Assert.Contains("application_eventlog: ", log);
            Assert.Contains("Error KingWebServices: Order kon niet worden opgeslagen", log);
        }

        [Fact]
        public void KingNotReachableProcessesNothing()
        {
            stands.Put("verkooporders", Orders);
            // Nothing listens on port 18099, so no order is made and updates.txt is never written.
            Assert.Equal(0, Program.webservices("18099", "DemoArt", Cryptor.EncryptString("geheim"), updateURL, Stands.Key));
            Assert.Equal("", stands.Updates());
        }

        [Fact]
        public void ReleaseLockManualUnlocksAnOrder()
        {
            // The order is made directly with the plain token, without the reader; the stub
            // creates it locked as number 1.
            new PostmanPat(Stands.KingPort, "DemoArt", "geheim").Post("Order_Toevoegen", "{}");
            Assert.True(stands.King.OrderLocked[1]);

            // releaseLockManual takes the encrypted token and the order number and reports success
            // as true.
            Assert.True(Program.releaseLockManual(Stands.KingPort, "DemoArt", Cryptor.EncryptString("geheim"), updateURL, 1));
            Assert.False(stands.King.OrderLocked[1]);
        }

        [Fact]
        public void TwoBAReachesKing()
        {
            string images = Path.Combine(stands.Folder, "shop", "images");
            Directory.CreateDirectory(images);
            // Placed in the folder root, the image is served by the hub under its file name, which
            // is the address the product's image_url gives.
            stands.Put("kraan.jpg", "JPEG kraan");
            stands.Put("2ba_suppliers", "{\"suppliers\":[{\"data\":{\"Naam\":\"Leverancier BV\"},\"metadata\":{\"evbefen_id\":\"3\"}}]}");
            stands.Put("2ba_featuretypes", "{\"featuretypes\":[{\"data\":{\"RubriekOmschrijving\":\"Kleur\"},\"metadata\":{\"evbefen_id\":\"4\"}}]}");
            // Product 5 names a plain image file; product 6 names one with parent-folder steps,
            // and the test expects no file and no AfbeeldingGroot for it.
            stands.Put("2ba_products", "{\"products\":["
                + "{\"data\":{\"ArtikelNummer\":\"2BA-1\"},\"metadata\":{\"evbefen_id\":\"5\",\"image_filename\":\"kraan.jpg\",\"image_url\":\"" + Stands.HubURL + "kraan.jpg\"},"
                + "\"suppliers\":[{\"data\":{\"CrediteurNummer\":1001,\"ArtikelNummer\":\"2BA-1\"}}],\"features\":[{\"data\":{\"RubriekOmschrijving\":\"Kleur\",\"Waarde\":\"Rood\"}}],"
                + "\"eans\":[{\"data\":{\"EanCode\":\"8712345678906\"}}]},"
                + "{\"data\":{\"ArtikelNummer\":\"2BA-2\"},\"metadata\":{\"evbefen_id\":\"6\",\"image_filename\":\"x/../../kwaad.jpg\",\"image_url\":\"" + Stands.HubURL + "kraan.jpg\"},"
                + "\"suppliers\":[],\"features\":[],\"eans\":[]}]}");
            stands.Put("2ba_purchaseunits", "{\"purchaseunits\":[{\"data\":{\"ArtikelNummer\":\"2BA-1\",\"Eenheid\":\"Doos\"},\"metadata\":{\"evbefen_id\":\"7\"}}]}");

            Assert.True(Program.process2ba(Stands.KingPort, "DemoArt", Cryptor.EncryptString("geheim"), updateURL, Stands.Key, images));

            Dictionary<string, List<Dictionary<string, object>>> king = stands.King.Added;
            // The stub keeps each webservice's calls in arrival order, so index 0 is the first
            // product and index 1 the second.
            Assert.Equal("Leverancier BV", king["Crediteur_ToevoegenWijzigen"][0]["Naam"]);
            Assert.Equal("Kleur", king["Artikel_Onderhoud_VrijeRubriek_ToevoegenWijzigen"][0]["RubriekOmschrijving"]);
            Assert.Equal("kraan.jpg", king["Artikel_ToevoegenWijzigen"][0]["AfbeeldingGroot"]);
            Assert.Equal("JPEG kraan", File.ReadAllText(images + "\\kraan.jpg"));
            Assert.False(king["Artikel_ToevoegenWijzigen"][1].ContainsKey("AfbeeldingGroot"));
            // Searches the whole temp folder, so the test fails if the parent-folder steps in
            // product 6's name wrote a file anywhere inside it.
            Assert.Empty(Directory.GetFiles(stands.Folder, "*kwaad.jpg", SearchOption.AllDirectories));
            Assert.Equal("2BA-1", king["Artikel_Leverancier_ToevoegenWijzigen"][0]["ArtikelNummer"]);
            Assert.Equal("Rood", king["Artikel_VrijeRubriek_Wijzigen"][0]["Waarde"]);
            Assert.Equal("8712345678906", king["Artikel_Ean_ToevoegenWijzigen"][0]["EanCode"]);
            Assert.Equal("Doos", king["Artikel_Leverancier_InkoopEenheid_ToevoegenWijzigen"][0]["Eenheid"]);
            // Exactly one price-change call is expected for the whole run.
            Assert.Single(king["Artikel_Prijswijzigingen_Verwerken"]);
            string updates = stands.Updates();
            // The supplier is reported with the stub's first CrediteurNummer, 1001, because that
            // counter starts at 1000; every other record here is expected with id 1.
            foreach (string update in new[] { "type=2ba_supplier&evbefen_id=3&king_id=1001", "type=2ba_featuretype&evbefen_id=4&king_id=1", "type=2ba_product&evbefen_id=5&king_id=1",
                "type=2ba_product&evbefen_id=6&king_id=1", "type=2ba_purchaseunit&evbefen_id=7&king_id=1" })
            {
                Assert.Contains(update + "\n", updates);
            }
        }

        public void Dispose()
        {
            stands.Dispose();
        }
    }
}
