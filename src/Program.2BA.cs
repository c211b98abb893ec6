/*
 * Pulls 2BA records from an update service and pushes them into the King WebServices through a
 * WebserviceConnector, in four fixed stages: suppliers, feature types, products, then purchase
 * units. Each stage downloads JSON by adding a request parameter to the key-bearing URL. Each
 * record the connector accepts is then passed to sendUpdate with its evbefen_id. An exception in
 * any stage ends the run with false, and the later stages are skipped. Products also get an image
 * saved into a local folder, guarded by IsPathInFolder, and their supplier, feature and EAN
 * relations are pushed after the product itself. Price changes are processed only after all stages
 * finish.
 */
using System;
using System.Web;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace KingDbReader {
	public partial class Program {

        /**
         * 
         * Import 2BA suppliers, featuretypes, products and purchaseunits from the update service into the King WebServices
         */
        public static bool process2ba (string WebServicesPort, string WebServicesAdministration, string WebServicesPassword, string UpdateURL, string LicenseKey, string imageFolder) {

            // The configured password is stored encrypted and is decrypted here, before the
            // connector is built.
            WebserviceConnector webservice = new WebserviceConnector(WebServicesPort, WebServicesAdministration, Cryptor.DecryptString(WebServicesPassword));

            Console.WriteLine("King WebServices: localhost:" + WebServicesPort);
            Console.WriteLine("Evbefen WebServiceConnector: " + UpdateURL);
            // The key becomes the first query parameter, so every later request appends with "&".
            // For example, U becomes U?key=K, and the first stage then requests
            // U?key=K&request=2ba_suppliers.
            UpdateURL = UpdateURL + "?key=" + LicenseKey;
            // ENSURE WE ARE CONNECTED TO THE KING WEBSERVICES AND THEY ARE AVAILABLE
            try
            {
                // This is only an availability probe, and the response body is ignored. Any
                // exception, such as a refused connection, stops the run before anything is
                // fetched.
                new WebClient().DownloadString("http://localhost:" + WebServicesPort);
            }
            catch (Exception)
            {
                Console.WriteLine("Er kon geen verbinding tot stand worden gebracht met de King Webservices.");
                return false;
            }
            
 

            int iResult = 0;

            // CHECK FOR 2BA SUPPLIERS
            try
            {
                string source = new WebClient().DownloadString(UpdateURL + "&request=2ba_suppliers");
                // An empty batch is recognised only by the exact text "[]". Any other text is
                // parsed and must contain a "suppliers" array, or the exception handler below
                // aborts the run.
                if (source != "[]")
                {
                    JavaScriptSerializer json2ba = new JavaScriptSerializer();
                    dynamic parsed2ba = json2ba.Deserialize<dynamic>(source);
                    iResult = 0;
                    foreach (var s2ba in parsed2ba["suppliers"])
                    {
                        // A result of -1 means the connector rejected the record. This stage
                        // forwards the connector's result to sendUpdate, while the other stages
                        // always pass 1.
                        iResult = webservice.supplierCreate(s2ba["data"], LicenseKey);
                        // int.Parse throws on a non-numeric evbefen_id, which aborts the whole
                        // run. Records created before that point stay in place.
                        if (iResult != -1) sendUpdate(UpdateURL, "2ba_supplier", int.Parse(s2ba["metadata"]["evbefen_id"]), iResult);
                    }
                }
                else
                {
                    Console.WriteLine("Geen 2BA leveranciers te verwerken.");
                }
            }
            catch (Exception e)
            {
                // Returning here skips feature types, products, purchase units and price
                // processing.
                Console.WriteLine("Er is iets misgegaan met het inschieten van de suppliers vanuit Evbefen naar de King Webservices: " + e);
                return false;
            }




            // CHECK FOR 2BA FEATURETYPES 
            iResult = 0;
            try
            {
                string source = new WebClient().DownloadString(UpdateURL + "&request=2ba_featuretypes");
                if (source != "[]")
                {
                    JavaScriptSerializer json2ba = new JavaScriptSerializer();
                    dynamic parsed2ba = json2ba.Deserialize<dynamic>(source);
                    iResult = 0;
                    foreach (var s2ba in parsed2ba["featuretypes"])
                    {
                        iResult = webservice.featuretypeCreate(s2ba["data"], LicenseKey);
                        // The value 1 is reported whatever featuretypeCreate returned, as long as
                        // it was not -1.
                        if (iResult != -1) sendUpdate(UpdateURL, "2ba_featuretype", int.Parse(s2ba["metadata"]["evbefen_id"]), 1);
                    }
                }
                else
                {
                    Console.WriteLine("Geen 2BA vrije rubrieken te verwerken.");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Er is iets misgegaan met het inschieten van de 2BA vrije rubrieken vanuit Evbefen naar de King Webservices: " + e);
                return false;
            }



            // CHECK FOR 2BA PRODUCTS
            iResult = 0;
            try
            {
                string source = new WebClient().DownloadString(UpdateURL + "&request=2ba_products");
                if (source != "[]")
                {
                    JavaScriptSerializer json2ba = new JavaScriptSerializer();                
                    // Only the products stage raises the deserializer's length limit. The other
                    // stages keep the default limit, so a very large response there throws and
                    // aborts the run.
                    json2ba.MaxJsonLength = int.MaxValue; // often throws a limit error when importing large amounts
                    dynamic parsed2ba = json2ba.Deserialize<dynamic>(source);
                    iResult = 0;
                    foreach (var s2ba in parsed2ba["products"])
                    {
                        // Download image for this product:
                        try
                        {
                            using (WebClient client = new WebClient())
                            {
                                // The file name from the metadata is joined directly to the
                                // folder, so it could contain ".." segments or a rooted path.
                                string path = imageFolder + "\\" + s2ba["metadata"]["image_filename"];
                                // A name that resolves outside imageFolder throws here. The empty
                                // catch below swallows it, so the product is still created, just
                                // without image fields.
                                if (!IsPathInFolder(imageFolder, path))
                                {
                                    throw new IOException("Ongeldige bestandsnaam voor afbeelding: " + path);
                                }
                                // An existing file with the same name is overwritten by the
                                // download.
                                client.DownloadFile(s2ba["metadata"]["image_url"], path);

                                // Check if file has been generated:
                                if (File.Exists(path))
                                {
                                    // Store the image filename in the product data
                                    Console.WriteLine("Afbeelding gedownload: " + path);
                                    // The image fields are set only when the file is on disk, so
                                    // productCreate gets image names only for images that
                                    // downloaded. The large and small image use the same file.
                                    s2ba["data"]["AfbeeldingGroot"] = s2ba["metadata"]["image_filename"];
                                    s2ba["data"]["AfbeeldingKlein"] = s2ba["metadata"]["image_filename"];
                                } else
                                {
                                    Console.WriteLine("Afbeelding bestaat niet...");
                                }

                            }
                        }
                        catch (Exception)
                        {
                        }

                        // Image errors never stop the product. Relations are pushed only when the
                        // product itself was accepted.
                        iResult = webservice.productCreate(s2ba["data"], LicenseKey);
                        if (iResult != -1)
                        {
                            sendUpdate(UpdateURL, "2ba_product", int.Parse(s2ba["metadata"]["evbefen_id"]), 1);
                            
                            // process relations (suppliers, features, ean's)
                            foreach (var s2baRelSup in s2ba["suppliers"]) {
                                // iResult is overwritten by each relation call and is not
                                // inspected afterwards. No sendUpdate is made for relations.
                                iResult = webservice.productSupplierCreate(s2baRelSup["data"], LicenseKey);
                            }

                            foreach (var s2baRelFea in s2ba["features"])
                            {
                                iResult = webservice.vrijerubriekUpdate(s2baRelFea["data"], LicenseKey);
                            }

                            foreach (var s2baRelEan in s2ba["eans"])
                            {
                                iResult = webservice.eanUpdate(s2baRelEan["data"], LicenseKey);
                            }
                        }
                    }
                }
                else
                {
                    Console.WriteLine("Geen 2BA producten te verwerken.");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Er is iets misgegaan met het inschieten van de 2BA producten vanuit Evbefen naar de King Webservices: " + e);
                return false;
            }



            // CHECK FOR 2BA PURCHASEUNITS
            iResult = 0;
            try
            {
                string source = new WebClient().DownloadString(UpdateURL + "&request=2ba_purchaseunits");
                if (source != "[]")
                {
                    JavaScriptSerializer json2ba = new JavaScriptSerializer();
                    dynamic parsed2ba = json2ba.Deserialize<dynamic>(source);
                    iResult = 0;
                    foreach (var s2ba in parsed2ba["purchaseunits"])
                    {
                        iResult = webservice.purchaseunitCreate(s2ba["data"], LicenseKey);
                        // This follows the same rule as feature types: a fixed 1 is reported for
                        // each accepted purchase unit.
                        if (iResult != -1) sendUpdate(UpdateURL, "2ba_purchaseunit", int.Parse(s2ba["metadata"]["evbefen_id"]), 1);
                    }
                }
                else
                {
                    Console.WriteLine("Geen 2BA inkoopeenheden te verwerken.");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Er is iets misgegaan met het inschieten van de 2BA inkoopeenheden vanuit Evbefen naar de King Webservices: " + e);
                return false;
            }

            // This is reached only when all four stages completed without an exception, including
            // stages whose response was "[]".
            webservice.verwerkPrijswijzigingen();
            return true;
        }

        /// <summary>
        /// GetFullPath resolves ".." segments before comparing. For example, folder C:\img with
        /// path C:\img\..\x.jpg becomes C:\x.jpg, which is rejected. The trailing separator stops a
        /// sibling such as C:\img2 from matching. The length check rejects the folder itself. The
        /// comparison ignores case.
        /// </summary>
        private static bool IsPathInFolder(string folder, string path)
        {
            string baseFull = Path.GetFullPath(folder + "\\");
            string full = Path.GetFullPath(path);
            return full.Length > baseFull.Length && full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }
    }
}
