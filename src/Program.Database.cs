/*
 * Reads tables from a SQL Anywhere database over ODBC and pushes image and file attachments from
 * local disk to a report URL. ReadTableAsStringFromDatabase turns a requested table or alias into
 * a filter, a last-modified column and a key column. It then returns either a row count or the
 * rows as DataSet XML, optionally limited to rows changed since a timestamp kept in a per-license
 * text file under dbFolderPath. The three push methods share one pattern: select candidate
 * records, build one small XML document per record, hash it with sha1, store that hash in a
 * per-record file, and POST the XML through Base64Encode as form field "xml". Every method builds
 * its ODBC connection string the same way from DSN, user and password.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.Data.Odbc;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace KingDbReader
{
    public partial class Program
    {
        /// <summary>
        /// Returns the COUNT(*) of matching rows as text when getCount is set, or "-1" when the
        /// table has no key column in the switch below. Otherwise it returns the rows as XML, paged
        /// by requestRows/skipRows when requestRows is positive. Incremental filtering by
        /// last-modified date applies only to tables whose switch entry names a modified column and
        /// whose timestamp file exists. A non-empty overruleCondition replaces the whole WHERE
        /// clause and drops the date filter, but only for the row query, not for the count. Errors
        /// are written to the console and give an empty string.
        /// </summary>
        private static string ReadTableAsStringFromDatabase(string configDatabase, string configUsername, string configPassword, string dbTable, string licenseKey, bool debugMode, int requestRows, int skipRows, bool getCount, string overruleCondition = "")
        {
            string result = "";
            try
            {
                // The always-true base condition lets every later filter, including the date
                // filter, start with " AND" whatever table is chosen.
                string whereStatement = " WHERE 1=1 ";
                // Aliases are resolved before the switch. This one keeps its own name, so it falls
                // to the default case and gets no date filter and no key column.
                if (dbTable == "tabArtikel_WEBONLY")
                {
                    whereStatement = " WHERE ArtWebArtikel = 1";
                }
                // These two aliases are renamed to real tables here, before the switch, so they
                // pick up that table's modified and key columns, its timestamp file name and the
                // DataSet name. The subquery keeps only rows belonging to web articles.
                if (dbTable == "EVBEFEN_VERKOOPEENHEDEN_WEB")
                {
                    dbTable = "tabVerkoopEenheid";
                    whereStatement = " WHERE VkeArtGid IN (SELECT ArtGid FROM KingSystem.tabArtikel WHERE ArtWebArtikel = 1)";
                }
                if (dbTable == "EVBEFEN_ARTIKELTEKSTEN_WEB")
                {
                    dbTable = "tabArtikelTeksten";
                    whereStatement = " WHERE ArtTekstArtGid IN (SELECT ArtGid FROM KingSystem.tabArtikel WHERE ArtWebArtikel = 1)";
                }
                // The views below keep their names and only get a web-only filter; none of them
                // has a switch entry, so they are always read in full.
                if (dbTable == "vwKMBVoorraad")
                {
                    whereStatement = " WHERE ArtGid IN (SELECT ArtGid FROM KingSystem.tabArtikel WHERE ArtWebArtikel = 1)";
                }
                if (dbTable == "vwKMBDebStam")
                {
                    whereStatement = " WHERE NawFilGid IN (SELECT NawFilGid FROM KingSystem.vwNawEnContacten WHERE NawFilWebNaw = 1)";
                }
                if (dbTable == "vwKMBOrders")
                {
                    whereStatement = " WHERE NawFilNummer IN (SELECT NawFilNummer FROM KingSystem.vwNawEnContacten WHERE NawFilWebNaw = 1)";
                }
                string tableModifiedColumn = ""; // GEBRUIK CAST(tableModifiedColumn as Datetime) omdat hij anders kan gaan lopen met een openstaande tekst.
                // Key column used for COUNT checks and as the stable sort and exclusion key for
                // paging. An empty value marks the table as not countable.
                string tableRecordIdColumn = "";
                // Each case pairs a table with its last-modified column and its key column. An
                // empty modified column, as for tabFunctieContact or tabOpbrengstGroep, means the
                // table is always fetched in full.
                switch (dbTable)
                {
                    case "tabAdres":
                        tableModifiedColumn = "AdrLastModified";
                        tableRecordIdColumn = "AdrGid";
                        break;
                    case "tabArtikel":
                        tableModifiedColumn = "ArtLastModified";
                        tableRecordIdColumn = "ArtGid";
                        break;
                    case "tabArtikelEan":
                        tableModifiedColumn = "ArtEanLastModified";
                        tableRecordIdColumn = "ArtEanGid";
                        break;
                    case "tabArtikelTeksten":
                        tableModifiedColumn = "ArtTekstLastModified";
                        tableRecordIdColumn = "ArtTekstGid";
                        break;
                    case "tabBtw":
                        tableModifiedColumn = "BtwLastModified";
                        tableRecordIdColumn = "BtwCode";
                        break;
                    case "tabDebiteurGroepen":
                        tableModifiedColumn = "DebGrpLastModified";
                        tableRecordIdColumn = "DebGrpGid";
                        break;
                    case "tabFunctieContact":
                        tableModifiedColumn = "";
                        tableRecordIdColumn = "FnCode";
                        break;
                    case "tabLand":
                        tableModifiedColumn = "LndLastModified";
                        tableRecordIdColumn = "LndGid";
                        break;
                    case "tabMagazijn":
                        tableModifiedColumn = "MagLastModified";
                        tableRecordIdColumn = "MagGid";
                        break;
                    case "tabNaw":
                        tableModifiedColumn = "NawLastModified";
                        tableRecordIdColumn = "NawGid";
                        break;
                    case "tabNawFile":
                        tableModifiedColumn = "NawFilLastModified";
                        tableRecordIdColumn = "NawFilGid";
                        break;
                    case "tabOpbrengstGroep":
                        tableModifiedColumn = "";
                        tableRecordIdColumn = "OpbrGrpGId";
                        break;
                    case "tabOrderKop":
                        tableModifiedColumn = "OrkLastModified";
                        tableRecordIdColumn = "OrkGid";
                        break;
                    case "tabOrderRegel":
                        tableModifiedColumn = "OrrLastModified";
                        tableRecordIdColumn = "OrrGid";
                        break;
                    case "tabPrijsAfspraak":
                        tableModifiedColumn = "PraLastModified";
                        tableRecordIdColumn = "PraGid";
                        break;
                    case "tabRelatie":
                        tableModifiedColumn = "RelLastModified";
                        tableRecordIdColumn = "RelGid";
                        break;
                    case "tabStaffelKop":
                        tableModifiedColumn = "StfKopLastModified";
                        tableRecordIdColumn = "StfKopGid";
                        break;
                    case "tabStaffelRegel":
                        tableModifiedColumn = "StfRglLastModified";
                        tableRecordIdColumn = "StfRglGid";
                        break;
                    case "tabTaal":
                        tableModifiedColumn = "TaalLastModified";
                        tableRecordIdColumn = "TaalGid";
                        break;
                    case "tabValuta":
                        tableModifiedColumn = "ValLastModified";
                        tableRecordIdColumn = "ValNummer";
                        break;
                    case "tabVerkoopEenheid":
                        tableModifiedColumn = "VkeLastModified";
                        tableRecordIdColumn = "VkeGid";
                        break;
                    case "tabVertegenwoordiger":
                        tableModifiedColumn = "VtgLastModified";
                        tableRecordIdColumn = "VtgCode";
                        break;
                    case "tabVrART000000":
                        tableModifiedColumn = "VrART000000LastModified";
                        tableRecordIdColumn = "VrART000000RecordId";
                        break;
                    case "tabVrijeRubrieken":
                        tableModifiedColumn = "VrLastModified";
                        tableRecordIdColumn = "VrGid";
                        break;
                    case "tabVrijeRubriekenGroep":
                        tableModifiedColumn = "";
                        tableRecordIdColumn = "vrgrpGid";
                        break;
                    case "tabVrNAW001001":
                        tableModifiedColumn = "VrNAW001001LastModified";
                        tableRecordIdColumn = "VrNAW001001RecordId";
                        break;
                    case "tabArtikelLeverancier":
                        tableModifiedColumn = "ArtLevLastModified";
                        tableRecordIdColumn = "ArtLevGid";
                        break;
                    case "tabArtikelLeverancierDetail":
                        tableModifiedColumn = "AldLastModified";
                        tableRecordIdColumn = "AldGid";
                        break;
                    case "tabFactuurAdres":
                        tableModifiedColumn = ""; // Not available!
                        tableRecordIdColumn = "faGid";
                        break;
                    case "tabFactuurBtwRegel":
                        tableModifiedColumn = ""; // Not available!
                        tableRecordIdColumn = "fbrGid";
                        break;
                    case "tabFactuurExtraRegel":
                        tableModifiedColumn = "FerLastModified";
                        tableRecordIdColumn = "ferGid";
                        break;
                    case "tabFactuurKop":
                        tableModifiedColumn = "FkLastModified";
                        tableRecordIdColumn = "fkGid";
                        break;
                    case "tabFactuurReferentie":
                        tableModifiedColumn = "FrefLastModified";
                        tableRecordIdColumn = "frefGid";
                        break;
                    case "tabFactuurRegel":
                        tableModifiedColumn = "FrLastModified";
                        tableRecordIdColumn = "frGid";
                        break;
                    case "tabArtikelPartij":
                        tableModifiedColumn = "ArtPartijLastModified";
                        tableRecordIdColumn = "ArtPartijGid";
                        break;
                    case "tabFileOfNaw":
                        tableModifiedColumn = "FonLastModified";
                        tableRecordIdColumn = "FonGid";
                        break;
                    case "tabFactuurColli":
                        tableModifiedColumn = "FclLastModified";
                        tableRecordIdColumn = "FclGid";
                        break;
                    case "tabOrderColli":
                        tableModifiedColumn = "OrclLastModified";
                        tableRecordIdColumn = "OrclGid";
                        break;

                    // Unknown tables and all aliases or views that are not renamed above end here:
                    // no incremental filter, and getCount returns "-1".
                    default:
                        tableModifiedColumn = "";
                        tableRecordIdColumn = "";
                        break;
                }

                // Both stay empty unless a timestamp file exists. In that case lastSynced holds
                // the file's raw text, which is bound as the only value of the date filter.
                string filterItemsOnDate = "";
                string lastSynced = "";
                // ##### Only perform select on records that are changed since last time. #####
                if(tableModifiedColumn != "")
                {
                    // The timestamp file path is dbFolderPath + licenseKey + "\" + table + ".db",
                    // using the table name after alias renaming. For example,
                    // EVBEFEN_ARTIKELTEKSTEN_WEB reads tabArtikelTeksten.db.
                    if (File.Exists(dbFolderPath + licenseKey + "\\" + dbTable + ".db"))
                    {
                        lastSynced = File.ReadAllText(dbFolderPath + licenseKey + "\\" + dbTable + ".db");
                        {
                            // The "?" is an ODBC positional placeholder, filled by each
                            // AddWithValue call below in the order they are added. The parameter
                            // names themselves play no part.
                            filterItemsOnDate = " AND CAST(" + tableModifiedColumn + " AS Datetime) >= ?";
                        }
                    }
                }
                // ########## END ##########
                if (getCount)
                {
                    // Counting is refused for tables without a key column, so callers can tell
                    // "not countable" ("-1") from a real count of "0".
                    if(tableRecordIdColumn == "")
                    {
                        return "-1";
                    }
                    // This connection is opened and closed by hand, not in a using block; the read
                    // below closes it on the first row.
                    OdbcConnection conn = new OdbcConnection("ODBC; Driver=Sybase SQL Anywhere 17;Dsn=" + configDatabase + ";uid=" + configUsername + ";pwd=" + configPassword + ";");
                    conn.Open();
                    OdbcCommand cmd = conn.CreateCommand();
                    if(dbTable == "vwVoorraadAantallenKlein")
                    {
                        cmd.CommandText = "SELECT COUNT(DISTINCT calcArtGid) AS amount FROM KingSystem." + dbTable + whereStatement + filterItemsOnDate;
                    }
                    else
                    {
                        cmd.CommandText = "SELECT COUNT(*) AS amount FROM KingSystem." + dbTable + whereStatement + filterItemsOnDate;
                    }
                    // One value is bound, matching the single "?" that filterItemsOnDate adds to
                    // the count query.
                    if (filterItemsOnDate != "")
                    {
                        cmd.Parameters.AddWithValue("lastSynced", lastSynced);
                    }
                    OdbcDataReader dr = cmd.ExecuteReader();
                    int fieldCount = dr.FieldCount;
                    string[] columnNames = new string[fieldCount];
                    for (int i = 0; i < fieldCount; i++)
                    {
                        columnNames[i] = dr.GetName(i);
                    }
                    // Only the first column of the first row matters: it is returned as text right
                    // away, and the connection is closed before the return.
                    while (dr.Read())
                    {
                        // Read through.
                        for (int i = 0; i < fieldCount; i++)
                        {
                            string count = dr.GetString(i);
                            conn.Close();
                            return count;
                        }
                    }
                    conn.Close();
                }
                // GetXml uses the DataSet name as its root element. Fill puts the rows in a table
                // with the default name "Table", so the output looks like
                // <tabArtikel><Table>…</Table>…</tabArtikel>.
                DataSet data = new DataSet(dbTable);
                using (OdbcConnection conn = new OdbcConnection("ODBC; Driver=Sybase SQL Anywhere 17;Dsn=" + configDatabase + ";uid=" + configUsername + ";pwd=" + configPassword + ";"))
                {
                    try
                    {
                        // The override replaces whereStatement entirely, so it must carry its own
                        // "WHERE". The paging queries append " AND …" straight after it.
                        if(overruleCondition != "")
                        {
                            whereStatement = overruleCondition;
                            filterItemsOnDate = "";
                        }
                        string queryString = "";
                        if (dbTable == "vwVoorraadAantallenKlein")
                        {
                            queryString = "SELECT calcArtGid, SUM(calcGereserveerdTotaal) AS calcGereserveerdTotaal, SUM(calcMagazijnVoorraad) AS calcMagazijnVoorraad, SUM(calcVrijeVoorraad) AS calcVrijeVoorraad FROM KingSystem.vwVoorraadAantallenKlein GROUP BY calcArtGid";
                        }
                        else
                        {
                            // Default: all matching rows with no ORDER BY. It is kept only when
                            // requestRows is 0 or negative.
                            queryString = "SELECT * FROM KingSystem." + dbTable + " " + whereStatement + " " + filterItemsOnDate;

                            if (requestRows > 0)
                            {
                                if (skipRows > 0)
                                {
                                    // Paging by exclusion: it takes the first skipRows keys in
                                    // ascending key order, then the next requestRows rows after
                                    // them. Example: requestRows 50 and skipRows 100 give rows
                                    // 101–150 by key. The date filter appears twice here, once
                                    // outside and once inside the subquery, so two "?"
                                    // placeholders need values.
                                    queryString = "SELECT TOP " + requestRows.ToString() + " * FROM KingSystem." + dbTable + whereStatement + filterItemsOnDate + " AND " + tableRecordIdColumn + " NOT IN (SELECT TOP " + skipRows.ToString() + " " + tableRecordIdColumn + " FROM KingSystem." + dbTable + whereStatement + filterItemsOnDate + " ORDER BY " + tableRecordIdColumn + " ASC) ORDER BY " + tableRecordIdColumn + " ASC";
                                }
                                else
                                {
                                    // First page: the lowest requestRows keys, ordered ascending
                                    // so later pages with skipRows line up with it.
                                    queryString = "SELECT TOP " + requestRows.ToString() + " * FROM KingSystem." + dbTable + whereStatement + filterItemsOnDate + " ORDER BY " + tableRecordIdColumn + " ASC";
                                }
                            }
                        }
                        OdbcDataAdapter adapter = new OdbcDataAdapter(queryString, conn);
                        if (filterItemsOnDate != "")
                        {
                            adapter.SelectCommand.Parameters.AddWithValue("lastSynced", lastSynced);
                            // The second value fills the "?" inside the NOT IN subquery. It is
                            // added only when that subquery exists, keeping the value count equal
                            // to the placeholder count.
                            if (requestRows > 0 && skipRows > 0) adapter.SelectCommand.Parameters.AddWithValue("lastSyncedSkip", lastSynced);
                        }
                        conn.Open();
                        // Fill runs the select and loads every returned row into memory before the
                        // XML is produced.
                        adapter.Fill(data);
                        conn.Close();
                        // The result is still empty if Fill threw, because the inner catch only
                        // prints the message and the method then returns "".
                        result += data.GetXml();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                // Failures outside the row query, such as in the count path or in reading the
                // timestamp file, print the full exception and return an empty string.
                Console.WriteLine(ex.ToString());
                return string.Empty;
            }
        }

        /// <summary>
        /// Pushes article images one article at a time. It selects articles that are not blocked
        /// and that have at least one image path set, limited to articles changed since the
        /// EVBEFEN_IMAGES.db timestamp unless fullsync is true. For each article it builds an XML
        /// document with the Base64-encoded ArtGid and the Base64 file contents of each image, read
        /// from configImageFolder. It uploads the document only when its sha1 differs from the hash
        /// stored in images\&lt;ArtGid&gt;.db, and then updates that file. It returns the XML of
        /// the last row read, or "" when no rows match; any exception ends the loop silently.
        /// </summary>
        private static string PushAllImages(string configDatabase, string configUsername, string configPassword, string configImageFolder, string configReportUrl, string configLicenseKey, bool debugMode, bool fullsync)
        {
            Console.WriteLine("Images pushen:\n");
            string result = "";
            string tableToFetch = "tabArtikel";
            
            string tableModifiedColumn = "ArtLastModified"; // GEBRUIK CAST(tableModifiedColumn as Datetime) omdat hij anders kan gaan lopen met een openstaande tekst.
            try
            {
                string filterItemsOnDate = "";
                // Stays empty, so the SELECT starts directly with the column list.
                string orderByMostRecent = "";
                string lastSynced = "";
                OdbcConnection conn = new OdbcConnection("ODBC; Driver=Sybase SQL Anywhere 17;Dsn=" + configDatabase + ";uid=" + configUsername + ";pwd=" + configPassword + ";");
                conn.Open();
                if (!fullsync)
                {
                    // ##### Only perform select on records that are changed since last time. #####
                    {
                        if (File.Exists(dbFolderPath + configLicenseKey + "\\EVBEFEN_IMAGES.db"))
                        {
                            lastSynced = File.ReadAllText(dbFolderPath + configLicenseKey + "\\EVBEFEN_IMAGES.db");
                            Console.WriteLine("Image updates vanaf " + lastSynced);
                            {
                                filterItemsOnDate = " AND CAST(" + tableModifiedColumn + " AS Datetime) >= ?";
                            }
                        }
                    }
                    // ########## END ##########
                }
                // Column order matters: index 0 is ArtGid, which is always written even when
                // empty, and the other two columns hold image file names.
                OdbcCommand cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT "+orderByMostRecent+" ArtGid,ArtAfbeeldingKlein,ArtAfbeeldingGroot FROM KingSystem." + tableToFetch + " WHERE ArtIsGeblokkeerd = 0 AND (ArtAfbeeldingKlein != '' OR ArtAfbeeldingGroot != '') "+filterItemsOnDate;
                if (filterItemsOnDate != "")
                {
                    cmd.Parameters.AddWithValue("lastSynced", lastSynced);
                }
                OdbcDataReader dr = cmd.ExecuteReader();
                int fieldCount = dr.FieldCount;
                string[] columnNames = new string[fieldCount];
                for (int i = 0; i < fieldCount; i++)
                {
                    columnNames[i] = dr.GetName(i);
                }
                string fileName = "";
                string imageId = "";
                // result is rebuilt from scratch for each row, so each article is hashed and
                // pushed as its own document.
                while (dr.Read())
                {
                    result = "<?xml version=\"1.0\" ?>";
                    result += "<export_tables><" + tableToFetch + ">\n";

                    result += "\t<export_row>\n";
                    for (int i = 0; i < fieldCount; i++)
                    {
                        string value = "";
                        try
                        {
                            // A NULL column makes GetString throw. The exception is swallowed,
                            // value stays "", and the column is left out of the document unless it
                            // is column 0.
                            value = dr.GetString(i);
                        }
                        catch (Exception ex)
                        {

                        }
                        if (value.Length > 0 || i == 0)
                        {
                            if (columnNames[i] == "ArtAfbeeldingKlein" || columnNames[i] == "ArtAfbeeldingGroot")
                            {
                                // The stored image value is treated as a path relative to
                                // configImageFolder.
                                fileName = configImageFolder + "\\" + value;
                                try
                                {
                                    // The file bytes are embedded as Base64. A missing or
                                    // unreadable file gives an empty element instead, so the
                                    // document is still built and pushed.
                                    value = Convert.ToBase64String(File.ReadAllBytes(fileName));
                                    result = result + "\t\t<" + columnNames[i] + ">" + value + "</" + columnNames[i] + ">\n";
                                }
                                catch (Exception ex)
                                {
                                    if (debugMode)
                                    {
                                        Console.Write("\nWAARSCHUWING: Kan bestand " + fileName + " niet lezen.");
                                    }
                                    result = result + "\t\t<" + columnNames[i] + "></" + columnNames[i] + ">\n";
                                }
                            }
                            else
                            {
                                if (columnNames[i] == "ArtGid")
                                {
                                    // imageId names the per-article hash file below. It relies on
                                    // ArtGid being read before the image columns in the same row.
                                    imageId = value;
                                }
                                // Non-image values are Base64-encoded on their own. The whole
                                // document is encoded again before the POST, so ArtGid is encoded
                                // twice in the upload.
                                result = result + "\t\t<" + columnNames[i] + ">" + Base64Encode(value) + "</" + columnNames[i] + ">\n";
                            }
                        }
                    }
                    result += "\t</export_row>\n";
                    result = result + "</" + tableToFetch + "></export_tables>\n";

                    string lastPush = "";
                    // The stored hash covers the whole document, including the image bytes, so
                    // replacing an image file on disk triggers a new push even if the article row
                    // itself is unchanged.
                    if (File.Exists(dbFolderPath + configLicenseKey + "\\images\\" + imageId + ".db"))
                    {
                        lastPush = File.ReadAllText(dbFolderPath + configLicenseKey + "\\images\\" + imageId + ".db");
                    }

                    var sha1Hash = sha1(result);
                    if (lastPush != sha1Hash)
                    {
                        Console.Write("Pushen van image: " + imageId);
                        using (var client = new WebClient())
                        {
                            var values = new NameValueCollection();
                            values.Add("xml", Base64Encode(result));
                            // The server response is printed as UTF-8 text. A failing upload
                            // throws to the outer catch, which ends the whole run before this
                            // article's hash is saved.
                            var response = client.UploadValues(configReportUrl + "?image=1&key=" + configLicenseKey, "POST", values);
                            Console.Write(" - gepushed.\n");
                            Console.WriteLine(System.Text.Encoding.UTF8.GetString(response));
                        }
                        // The hash is saved only after a successful upload, so an article whose
                        // push failed is sent again on the next run.
                        File.WriteAllText(dbFolderPath + configLicenseKey + "\\images\\" + imageId + ".db", sha1Hash);
                    } else
                    {
                        Console.WriteLine("Overslaan van image: "+ imageId);
                    }
                }
                conn.Close();
            }
            catch (Exception ex)
            {

            }
            return result;
        }

        /// <summary>
        /// Pushes images held in free-field columns of tabVrART000000. It first downloads from the
        /// report URL a JSON object whose "rubrieken" array lists the column names to export. For
        /// each record, optionally limited by the EVBEFEN_VR_IMAGES.db timestamp, and for each
        /// listed column, it reads the stored file path and embeds that file as Base64 in a
        /// &lt;vr_image&gt; document. It uploads the document only when its sha1 differs from
        /// images\&lt;column&gt;_&lt;RecordId&gt;.db. If the download fails, the list stays "[]"
        /// and nothing is pushed; other errors are logged through customerLog and end the run.
        /// </summary>
        private static string PushAllVrijeRubriekImages(string configDatabase, string configUsername, string configPassword, string configImageFolder, string configReportUrl, string configLicenseKey, bool debugMode, bool fullsync)
        {
            Console.WriteLine("VR Images pushen:\n");
            string result = "";

            string rubrieken = "[]";
            try
            {
                // A failed download leaves rubrieken as "[]", which later makes every record skip
                // the column loop.
                rubrieken = new WebClient().DownloadString(configReportUrl + "?key=" + configLicenseKey + "&mode=getAfbeeldingVrijeRubrieken");
                customerLog(configLicenseKey, "Debug", "Vrije rubrieken afb:" + rubrieken);

            }
            catch (Exception ex)
            {
                customerLog(configLicenseKey, "Debug", "Vrije rubrieken afb niet opgehaald.");
            }

            string tableModifiedColumn = "VrART000000LastModified"; // GEBRUIK CAST(tableModifiedColumn as Datetime) omdat hij anders kan gaan lopen met een openstaande tekst.
            try
            {
                string filterItemsOnDate = "";
                string lastSynced = "";
                OdbcConnection conn = new OdbcConnection("ODBC; Driver=Sybase SQL Anywhere 17;Dsn=" + configDatabase + ";uid=" + configUsername + ";pwd=" + configPassword + ";");
                conn.Open();
                if (!fullsync)
                {
                    // ##### Only perform select on records that are changed since last time. #####
                    {
                        if (File.Exists(dbFolderPath + configLicenseKey + "\\EVBEFEN_VR_IMAGES.db"))
                        {
                            lastSynced = File.ReadAllText(dbFolderPath + configLicenseKey + "\\EVBEFEN_VR_IMAGES.db");
                            Console.WriteLine("VR Image updates vanaf " + lastSynced);
                            {
                                // This filter starts with WHERE because the record-id query below
                                // has no other condition.
                                filterItemsOnDate = " WHERE CAST(" + tableModifiedColumn + " AS Datetime) >= ?";
                                customerLog(configLicenseKey, "Debug", "Vrije rubrieken afb ophalen vanaf: " + lastSynced);
                            }
                        }
                        else
                        {
                            customerLog(configLicenseKey, "Debug", "Vrije rubrieken afb: EVBEFEN_VR_IMAGES.db niet leesbaar of bestaat niet");
                        }
                    }
                    // ########## END ##########
                }
                OdbcCommand cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT VrART000000RecordId FROM KingSystem.tabVrART000000" + filterItemsOnDate;
                if (filterItemsOnDate != "")
                {
                    cmd.Parameters.AddWithValue("lastSynced", lastSynced);
                }
                OdbcDataReader dr = cmd.ExecuteReader();

                string sha1hash = "";
                string artGid = "";
                string lastPush = "";
                // Each outer row gives one record id, used both as the document's artgid and as
                // the key of the per-column lookup.
                while (dr.Read())
                {
                    artGid = dr.GetString(0);

                    string catId = "onbekend";
                    // The JSON is parsed again for every record. A missing "rubrieken" key, or an
                    // element that is not a string, throws to the outer catch and ends the run.
                    if (rubrieken != "[]")
                    {
                        JavaScriptSerializer serializer = new JavaScriptSerializer();
                        // mixed type array assigned to a type
                        dynamic rubriekArray = serializer.Deserialize<object>(rubrieken);

                        // iterate through the array
                        foreach (string currentRubriek in rubriekArray["rubrieken"])
                        {
                            catId = currentRubriek;
                            // The column name is spliced into the SELECT text because a column
                            // name cannot be passed as a "?" parameter. Names with characters
                            // outside letters, digits and underscore are logged and skipped.
                            if (!Regex.IsMatch(catId, "^[A-Za-z0-9_]+$"))
                            {
                                customerLog(configLicenseKey, "Error", "Vrije rubrieken afb ongeldige rubriek: " + catId);
                                continue;
                            }

                            result = "<?xml version=\"1.0\" ?>";
                            result += "<vr_image>";
                            result = result + "\t<artgid>"+artGid+"</artgid>\n"; // for future reference, this is the ArtGid to which the VR is linked.

                            // A second connection is used for the lookup while the outer reader
                            // still holds conn. It is opened and closed once per column of every
                            // record.
                            OdbcConnection vrConn = new OdbcConnection("ODBC; Driver=Sybase SQL Anywhere 17;Dsn=" + configDatabase + ";uid=" + configUsername + ";pwd=" + configPassword + ";");
                            vrConn.Open();
                            OdbcCommand vrCmd = vrConn.CreateCommand();
                            vrCmd.CommandText = "SELECT " + catId + " FROM KingSystem.tabVrART000000 WHERE VrART000000RecordId = ?";
                            vrCmd.Parameters.AddWithValue("recordId", artGid);
                            OdbcDataReader vrDr = vrCmd.ExecuteReader();
                            while (vrDr.Read())
                            {
                                try
                                {
                                    if (!vrDr.IsDBNull(0))
                                    {
                                        string vrValue = vrDr.GetString(0);
                                        // For one specific license key, a drive prefix in the
                                        // stored path is rewritten to a network share before the
                                        // file is checked.
                                        if (configLicenseKey == "LICENSE_KEY_PLACEHOLDER")
                                        {
                                            vrValue = vrValue.Replace("F:\\", @"\\fileserver.example\share$\Data\");
                                        }

                                        // A path that is missing or not found only logs a debug
                                        // line. The document is then hashed and pushed with just
                                        // its artgid.
                                        if (File.Exists(vrValue))
                                        {
                                            string fileContentValue = Convert.ToBase64String(File.ReadAllBytes(vrValue));

                                            result = result + "\t<vr>" + catId + "</vr>\n";
                                            result = result + "\t<image>"+fileContentValue+"</image>\n"; 
                                        }
                                        else
                                        {
                                            customerLog(configLicenseKey, "Debug", "Vrije rubrieken afb bestand niet gevonden: " + vrValue);
                                        }
                                    }
                                }
                                catch (Exception vrEx)
                                {
                                    customerLog(configLicenseKey, "Error", "Vrije rubrieken afb error: " + vrEx.ToString());
                                }
                            }
                            vrConn.Close();


                            result += "</vr_image>";

                            lastPush = "";
                            // The hash file is keyed by column and record id, so each image slot
                            // of a record is tracked on its own.
                            if (File.Exists(dbFolderPath + configLicenseKey + "\\images\\" + catId + "_" + artGid + ".db"))
                            {
                                lastPush = File.ReadAllText(dbFolderPath + configLicenseKey + "\\images\\" + catId + "_" + artGid + ".db");
                            }

                            sha1hash = sha1(result);
                            if (lastPush != sha1hash)
                            {
                                Console.Write("Pushen van VR image: " + artGid);
                                using (var client = new WebClient())
                                {
                                    var values = new NameValueCollection();
                                    values.Add("xml", Base64Encode(result));
                                    var response = client.UploadValues(configReportUrl + "?image=1&rubriek=1&key=" + configLicenseKey, "POST", values);
                                    Console.Write(" - gepushed.\n");
                                    Console.WriteLine(System.Text.Encoding.UTF8.GetString(response));
                                }
                                // The hash is written only after the upload returns, so a failed
                                // push is retried on the next run.
                                File.WriteAllText(dbFolderPath + configLicenseKey + "\\images\\" + catId + "_" + artGid + ".db", sha1hash);
                            }
                            else
                            {
                                Console.WriteLine("Overslaan van image: " + artGid);
                            }
                        }
                    }
                }
                conn.Close();
            }
            catch (Exception ex)
            {
                customerLog(configLicenseKey, "Error", "Vrije rubrieken afb error: "+ex.ToString());

            }
            return result;
        }

        /// <summary>
        /// Pushes files held in free-field columns of tabVrART000000 in the same way as the image
        /// variant. It uses a column list from mode=getBestandVrijeRubrieken, the
        /// EVBEFEN_VR_FILES.db timestamp and &lt;vr_file&gt; documents that also carry the file
        /// path. Hashes are stored under files\&lt;column&gt;_&lt;RecordId&gt;.db, but the upload
        /// is done for every listed column of every selected record. Records are logged to the
        /// console as they are checked, and "-- geen rubrieken." is printed for each record when
        /// the column list is "[]".
        /// </summary>
        private static string PushAllVrijeRubriekBestanden(string configDatabase, string configUsername, string configPassword, string configImageFolder, string configReportUrl, string configLicenseKey, bool debugMode, bool fullsync)
        {
            Console.WriteLine("VR Bestanden pushen:\n");
            string result = "";

            string rubrieken = "[]";
            try
            {
                rubrieken = new WebClient().DownloadString(configReportUrl + "?key=" + configLicenseKey + "&mode=getBestandVrijeRubrieken");
                customerLog(configLicenseKey, "Debug", "Vrije rubrieken bestanden:" + rubrieken);

            }
            catch (Exception ex)
            {
                customerLog(configLicenseKey, "Debug", "Vrije rubrieken bestanden niet opgehaald.");
            }

            string tableModifiedColumn = "VrART000000LastModified"; // GEBRUIK CAST(tableModifiedColumn as Datetime) omdat hij anders kan gaan lopen met een openstaande tekst.
            try
            {
                string filterItemsOnDate = "";
                string lastSynced = "";
                OdbcConnection conn = new OdbcConnection("ODBC; Driver=Sybase SQL Anywhere 17;Dsn=" + configDatabase + ";uid=" + configUsername + ";pwd=" + configPassword + ";");
                conn.Open();
                if (!fullsync)
                {
                    // ##### Only perform select on records that are changed since last time. #####
                    {
                        if (File.Exists(dbFolderPath + configLicenseKey + "\\EVBEFEN_VR_FILES.db"))
                        {
                            lastSynced = File.ReadAllText(dbFolderPath + configLicenseKey + "\\EVBEFEN_VR_FILES.db");
                            Console.WriteLine("VR File updates vanaf " + lastSynced);
                            {
                                // The date filter starts the WHERE clause itself, as the record-id
                                // query has no other condition.
                                filterItemsOnDate = " WHERE CAST(" + tableModifiedColumn + " AS Datetime) >= ?";
                                customerLog(configLicenseKey, "Debug", "Vrije rubrieken afb ophalen vanaf: " + lastSynced);
                            }
                        }
                        else
                        {
                            customerLog(configLicenseKey, "Debug", "Vrije rubrieken afb: EVBEFEN_VR_FILES.db niet leesbaar of bestaat niet");
                        }
                    }
                    // ########## END ##########
                }
                OdbcCommand cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT VrART000000RecordId FROM KingSystem.tabVrART000000" + filterItemsOnDate;
                if (filterItemsOnDate != "")
                {
                    cmd.Parameters.AddWithValue("lastSynced", lastSynced);
                }
                OdbcDataReader dr = cmd.ExecuteReader();

                string sha1hash = "";
                string artGid = "";
                while (dr.Read())
                {
                    artGid = dr.GetString(0);
                    Console.WriteLine("- check: " + artGid);
                    string catId = "onbekend";
                    if (rubrieken != "[]")
                    {
                        JavaScriptSerializer serializer = new JavaScriptSerializer();
                        dynamic rubriekArray = serializer.Deserialize<object>(rubrieken);
                        // iterate through the array
                        foreach (string currentRubriek in rubriekArray["rubrieken"])
                        {
                            catId = currentRubriek;
                            // Only names made of letters, digits and underscores reach the SELECT
                            // below, because the name is concatenated into the query text.
                            if (!Regex.IsMatch(catId, "^[A-Za-z0-9_]+$"))
                            {
                                customerLog(configLicenseKey, "Error", "Vrije rubrieken file ongeldige rubriek: " + catId);
                                continue;
                            }
                            result = "<?xml version=\"1.0\" ?>";
                            result += "<vr_file>";
                            result = result + "\t<artgid>" + artGid + "</artgid>\n";

                            // A separate connection is opened per column while the outer reader on
                            // conn stays open, and it is closed after the single lookup.
                            OdbcConnection vrConn = new OdbcConnection("ODBC; Driver=Sybase SQL Anywhere 17;Dsn=" + configDatabase + ";uid=" + configUsername + ";pwd=" + configPassword + ";");
                            vrConn.Open();
                            OdbcCommand vrCmd = vrConn.CreateCommand();
                            vrCmd.CommandText = "SELECT " + catId + " FROM KingSystem.tabVrART000000 WHERE VrART000000RecordId = ?";
                            vrCmd.Parameters.AddWithValue("recordId", artGid);
                            OdbcDataReader vrDr = vrCmd.ExecuteReader();
                            while (vrDr.Read())
                            {
                                try
                                {
                                    if (!vrDr.IsDBNull(0))
                                    {
                                        string vrValue = vrDr.GetString(0);
                                        if (configLicenseKey == "LICENSE_KEY_PLACEHOLDER")
                                        {
                                            vrValue = vrValue.Replace("F:\\", @"\\fileserver.example\share$\Data\");
                                        }


                                        if (File.Exists(vrValue))
                                        {
                                            string fileContentValue = Convert.ToBase64String(File.ReadAllBytes(vrValue));
                                            result = result + "\t<vr>" + catId + "</vr>\n";
                                            // The full path is sent as read, after any rewrite
                                            // above, alongside the Base64 file contents.
                                            result = result + "\t<filename>" + vrValue + "</filename>\n";
                                            result = result + "\t" + "<file>" + fileContentValue + "</file>" + "\n";
                                        }
                                        else
                                        {
                                            customerLog(configLicenseKey, "Debug", "Vrije rubrieken file bestand niet gevonden: " + vrValue);
                                        }
                                    }
                                }
                                catch (Exception vrEx)
                                {
                                    customerLog(configLicenseKey, "Error", "Vrije rubrieken file error: " + vrEx.ToString());
                                }
                            }
                            vrConn.Close();

                            result += "</vr_file>";

                            string lastPush = "";
                            if (File.Exists(dbFolderPath + configLicenseKey + "\\files\\" + catId + "_" + artGid + ".db"))
                            {
                                lastPush = File.ReadAllText(dbFolderPath + configLicenseKey + "\\files\\" + catId + "_" + artGid + ".db");
                            }

                            sha1hash = sha1(result);
                            // The new hash is written before uploading, and the upload below runs
                            // for every column of every selected record.
                            File.WriteAllText(dbFolderPath + configLicenseKey + "\\files\\" + catId + "_" + artGid + ".db", sha1hash);
                            Console.Write("Pushen van VR file: " + artGid);
                            using (var client = new WebClient())
                            {
                                var values = new NameValueCollection();
                                values.Add("xml", Base64Encode(result));
                                // Files go to the same report URL with file=1, which sets them
                                // apart from the image pushes that use image=1.
                                var response = client.UploadValues(configReportUrl + "?file=1&key=" + configLicenseKey, "POST", values);
                                Console.Write(" - gepushed.\n");
                                Console.WriteLine(System.Text.Encoding.UTF8.GetString(response));
                            }
                        }
                    }
                    else
                    {
                        Console.WriteLine("-- geen rubrieken.");
                    }
                }
                conn.Close();
            }
            catch (Exception ex)
            {
                customerLog(configLicenseKey, "Error", "Vrije rubrieken file error: " + ex.ToString());
            }
            return result;
        }

        /// <summary>
        /// Encodes text as UTF-8 bytes and then as Base64; for example "Hi" becomes bytes 0x48 0x69
        /// and then "SGk=". It is used both for single field values and for whole XML documents
        /// before they are posted. A null argument throws from GetBytes.
        /// </summary>
        public static string Base64Encode(string plainText)
        {
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            return System.Convert.ToBase64String(plainTextBytes);
        }
    }
}
