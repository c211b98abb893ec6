/*
 * Runs the reader's table reads, id lists and image and file pushes through reflection against an
 * ODBC database and the hub server, then checks the rows, counts and posted xml they produce.
 * Before the servers start, the constructor resets every article's modification time and clears
 * the free-rubric image and file columns, so each test sees the same rows whatever the one before
 * it changed. A timestamp written into a cursor file under Cursors makes a later read or push skip
 * rows not changed since that time. Every push assertion reads back the xml files the hub stored.
 */
using System;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace KingDbReader.Tests
{
    // The table sync and the image and file pushes against the King database stand-in (stubs/database.sh, ODBCSYSINI=stubs)
    public class DatabaseTests : IDisposable
    {
        /// <summary>
        /// DSN name for the ODBC connection in Sql and also the database name passed to every
        /// reflected call, so the test's own updates and the reader's reads reach the same data.
        /// </summary>
        private const string Database = "KingDataDigger_Demo";
        /// <summary>
        /// Prefix for the per-key cursor files; a test writes a timestamp into a table's .db file
        /// here before a call, and the tests then expect only rows changed after that time.
        /// </summary>
        private const string Cursors = @"C:\Evbefen\KING-DatabaseReader\db\" + Stands.Key + @"\";
        private readonly Stands stands;

        public DatabaseTests()
        {
            // One shared modification time that lies before every cursor time the tests write, so
            // with no cursor file all three articles count, and with one only the rows a test
            // moves later do.
            Sql("UPDATE KingSystem.tabArtikel SET ArtLastModified = '2026-06-01 12:00:00'");
            // Only the free-rubric test fills these columns; clearing them keeps its file paths
            // out of the other tests.
            Sql("UPDATE KingSystem.tabVrART000000 SET VrAfbeelding = NULL, VrBestand = NULL");
            stands = new Stands();
        }

        private static void Sql(string statement)
        {
            // A new connection per statement, closed by the using block, so each update is
            // finished before the next reflected call reads.
            using (OdbcConnection conn = new OdbcConnection("Dsn=" + Database + ";uid=dba;pwd=sql;"))
            {
                conn.Open();
                new OdbcCommand(statement, conn).ExecuteNonQuery();
            }
        }

        private static string Read(string table, bool getCount, string overruleCondition = "")
        {
            // Calls the reader's private ReadTableAsStringFromDatabase with its arguments in
            // declared order. With getCount true it gives the row count as text (3 for tabArtikel,
            // -1 for an unknown table); with false it gives the rows as xml. overruleCondition
            // carries a WHERE clause that picks one order.
            return (string)Stands.Call("ReadTableAsStringFromDatabase", Database, "dba", "sql", table, Stands.Key, false, 0, 0, getCount, overruleCondition);
        }

        private static string[] Values(string xml, string column)
        {
            // Takes the text of every element with this name, in document order; because of [^<]*,
            // an element that holds child elements is not matched. An xml with ArtGid elements 1
            // then 2 gives the array 1, 2.
            return Regex.Matches(xml, "<" + column + ">([^<]*)</" + column + ">").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
        }

        private string Push(string method)
        {
            // Pushes from the images folder inside the temp folder to the hub's report address;
            // the hub stores every POST whatever its path.
            return (string)Stands.Call(method, Database, "dba", "sql", Path.Combine(stands.Folder, "images"), Stands.HubURL + "report", Stands.Key, false, false);
        }

        private string LastReceived()
        {
            // The hub names received files with a four-digit running number, so the last one in
            // sorted order is the newest; with nothing received, Last throws and the test fails.
            return File.ReadAllText(stands.Received().OrderBy(f => f).Last());
        }

        [Fact]
        public void TableSyncCountsAndReadsATable()
        {
            Assert.Equal("3", Read("tabArtikel", true));
            string xml = Read("tabArtikel", false);
            Assert.StartsWith("<tabArtikel>", xml);
            // Rows come in ArtGid order, and the descriptions on the next line line up with them.
            Assert.Equal(new[] { "1", "2", "3" }, Values(xml, "ArtGid"));
            Assert.Equal(new[] { "Kraan", "Buis", "Bocht" }, Values(xml, "ArtOmschrijving"));
        }

        [Fact]
        public void TableSyncWithACursorReadsOnlyChangedRows()
        {
            // Only article 2 gets a time after the cursor written below, so the count drops from 3
            // to 1.
            Sql("UPDATE KingSystem.tabArtikel SET ArtLastModified = '2030-01-01 00:00:00' WHERE ArtGid = 2");
            File.WriteAllText(Cursors + "tabArtikel.db", "2027-01-01T00:00:00");

            Assert.Equal("1", Read("tabArtikel", true));
            Assert.Equal(new[] { "2" }, Values(Read("tabArtikel", false), "ArtGid"));
        }

        [Fact]
        public void TableSyncSpecialNamesReadTheirFilteredRows()
        {
            // The _WEBONLY suffix reads a filtered part of tabArtikel, here articles 1 and 3; the
            // two EVBEFEN names read their own filtered rows, and an unknown table gives a count
            // of -1.
            Assert.Equal(new[] { "1", "3" }, Values(Read("tabArtikel_WEBONLY", false), "ArtGid"));
            Assert.Equal(new[] { "1" }, Values(Read("EVBEFEN_VERKOOPEENHEDEN_WEB", false), "VkeGid"));
            Assert.Equal(new[] { "1" }, Values(Read("EVBEFEN_ARTIKELTEKSTEN_WEB", false), "ArtTekstGid"));
            Assert.Equal("-1", Read("tabOnbekend", true));
        }

        [Fact]
        public void OrdersLoopReadsOneOrderWithItsLines()
        {
            Assert.Equal(new[] { "Webshop 1001" }, Values(Read("tabOrderKop", false, "WHERE OrkNummer = 1"), "OrkReferentie"));
            // The lines are chosen by a subquery on the order number, so the test needs to know no
            // OrkGid value.
            string lines = Read("tabOrderRegel", false, "WHERE OrrOrkGid = (SELECT OrkGid FROM kingSystem.tabOrderKop WHERE OrkNummer = 1)");
            Assert.Equal(new[] { "1", "2" }, Values(lines, "OrrGid"));
        }

        [Fact]
        public void IdListOfATable()
        {
            // Unlike the count read, an unknown table here gives an empty string rather than -1.
            string ids = (string)Stands.Call("getAllIdsFromTable", Database, "dba", "sql", "tabArtikel", Stands.Key, false, 0, 0, false);
            Assert.Equal(new[] { "1", "2", "3" }, Values(ids, "id"));
            Assert.Equal("", Stands.Call("getAllIdsFromTable", Database, "dba", "sql", "tabOnbekend", Stands.Key, false, 0, 0, false));
        }

        [Fact]
        public void ProductImagesArePushedOnceAndWithACursorOnlyWhenChanged()
        {
            File.WriteAllText(Path.Combine(stands.Folder, "images") + "\\kraan.jpg", "JPEG kraan");

            // A push to a hub that can't be reached leaves the image to be pushed the next time
            Stands.Call("PushAllImages", Database, "dba", "sql", Path.Combine(stands.Folder, "images"), "http://127.0.0.1:18099/report", Stands.Key, false, false);
            // Each received file begins with the query the post carried and a newline; the image
            // bytes and the ArtGid are base64 encoded inside the xml.
            Push("PushAllImages");
            string pushed = LastReceived();
            Assert.StartsWith("?image=1&key=" + Stands.Key + "\n", pushed);
            Assert.Equal(new[] { Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("JPEG kraan")) }, Values(pushed, "ArtAfbeeldingKlein"));
            Assert.Equal(new[] { Program.Base64Encode("1") }, Values(pushed, "ArtGid"));

            // Nothing changed since the last push, so this push posts nothing and there is still
            // one received file.
            Push("PushAllImages");
            Assert.Single(stands.Received());

            File.WriteAllText(Path.Combine(stands.Folder, "images") + "\\kraan.jpg", "JPEG nieuwe kraan");
            // A changed image file on its own is not enough: the cursor is later than every
            // article's time, so nothing goes out.
            File.WriteAllText(Cursors + "EVBEFEN_IMAGES.db", "2027-01-01T00:00:00");
            Push("PushAllImages");
            Assert.Single(stands.Received());
            // Moving article 1 past the cursor makes the next push send it again, which gives a
            // second received file.
            Sql("UPDATE KingSystem.tabArtikel SET ArtLastModified = '2030-01-01 00:00:00' WHERE ArtGid = 1");
            Push("PushAllImages");
            Assert.Equal(2, stands.Received().Length);
        }

        [Fact]
        public void FreeRubricImagesAndFilesArePushed()
        {
            string image = Path.Combine(stands.Folder, "kraan-vr.jpg");
            string file = Path.Combine(stands.Folder, "kraan.pdf");
            File.WriteAllText(image, "JPEG vr");
            File.WriteAllText(file, "PDF kraan");
            // Record 1 gets the full paths of the two files written above, and their contents are
            // what the pushes are expected to send.
            Sql("UPDATE KingSystem.tabVrART000000 SET VrAfbeelding = '" + image + "', VrBestand = '" + file + "' WHERE VrART000000RecordId = 1");
            // The hub serves these lists by request or mode name. The second rubric is not a plain
            // column name, so it is expected to be logged to the licence server and skipped.
            stands.Put("getAfbeeldingVrijeRubrieken", "{\"rubrieken\":[\"VrAfbeelding\",\"VrAfbeelding FROM tabArtikel --\"]}");
            stands.Put("getBestandVrijeRubrieken", "{\"rubrieken\":[\"VrBestand\"]}");

            Push("PushAllVrijeRubriekImages");
            string pushed = LastReceived();
            Assert.StartsWith("?image=1&rubriek=1&key=" + Stands.Key + "\n", pushed);
            // The rubric name and, further down, the file name travel as plain text, while the
            // image and file contents are base64 encoded.
            Assert.Equal(new[] { "VrAfbeelding" }, Values(pushed, "vr"));
            Assert.Equal(new[] { Program.Base64Encode("JPEG vr") }, Values(pushed, "image"));
            Assert.Contains("Vrije rubrieken afb ongeldige rubriek: VrAfbeelding FROM tabArtikel --", stands.CustomerLog());
            Assert.Single(stands.Received());

            // The file push adds a second received xml, and LastReceived then picks that one.
            Push("PushAllVrijeRubriekBestanden");
            pushed = LastReceived();
            Assert.StartsWith("?file=1&key=" + Stands.Key + "\n", pushed);
            Assert.Equal(new[] { file }, Values(pushed, "filename"));
            Assert.Equal(new[] { Program.Base64Encode("PDF kraan") }, Values(pushed, "file"));
        }

        public void Dispose()
        {
            // Closes the three listeners so the fixed ports are free for the next test's servers.
            stands.Dispose();
        }
    }
}
