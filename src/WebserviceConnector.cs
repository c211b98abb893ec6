/*
 * Sends records to a remote web service: suppliers, free fields, EAN codes, products, purchase
 * units, orders and order lines. Each public method serializes a dynamic object to JSON with
 * JavaScriptSerializer. It then posts the JSON under a named operation through a new PostmanPat,
 * built from the three connection fields, and turns the reply into an int status or id. When
 * reading a reply fails, the private customerLog posts the raw reply to the license server's
 * customer log. For orders, orderCreate supplies the number that orderProductCreate and
 * orderReleaseLock take.
 */
using System;
using System.Collections.Specialized;
using System.Net;
using System.Web.Script.Serialization;

namespace KingDbReader
{
    class WebserviceConnector
    {
        /// <summary>
        /// The three connection values are read each time a method builds its PostmanPat, so
        /// changing them affects only later calls.
        /// </summary>
        public string WebServicesPort;
        public string WebServicesAdministration;
        public string WebServicesPassword;

        public WebserviceConnector(string port, string administration, string password)
        {
            WebServicesPort = port;
            WebServicesAdministration = administration;
            WebServicesPassword = password;
        }

        /// <summary>
        /// Posts the fields as a form to Program.LicenseServer plus "/license/addCustomerLog". It
        /// returns true whenever UploadValues returns; an exception from the upload is not caught
        /// here, so it leaves the caller's catch block.
        /// </summary>
        private static Boolean customerLog(string license, string key, string value)
        {
            using (WebClient myWebClient = new WebClient())
            {
                NameValueCollection nvc = new NameValueCollection();
                nvc.Add("metadata_license_key", license);
                nvc.Add("key", key);
                nvc.Add("value", value);

                myWebClient.UploadValues(Program.LicenseServer + "/license/addCustomerLog", "POST", nvc);
            }
            return true;
        }


        /// <summary>
        /// Returns the CrediteurNummer of the first element in the reply array, parsed from a
        /// string with int.Parse. It returns -1 when the array is empty or reading fails.
        /// </summary>
        public int supplierCreate(dynamic supplierDetails, string licenseKey)
        {
            PostmanPat postman = new PostmanPat(WebServicesPort, WebServicesAdministration, WebServicesPassword);

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            string requestBody = serializer.Serialize(supplierDetails);

            Console.WriteLine("2BA - Crediteur/leverancier toevoegen");
            string response = postman.Post("Crediteur_ToevoegenWijzigen", requestBody);

            try
            {
                var deserialized = serializer.Deserialize<dynamic>(response);
                foreach (dynamic r in deserialized)
                {
                    // Returns inside the loop, so only the first element counts; a non-numeric or
                    // missing CrediteurNummer throws and ends in the catch.
                    return int.Parse(r["CrediteurNummer"]);
                }
            }
            catch (Exception e)
            {
                customerLog(licenseKey, "Error bij toevoegen 2BA leverancier", response);
                return -1;
            }
            return -1;
        }

        /// <summary>
        /// Returns 1 when Post returns without throwing, whatever the reply says; the reply is not
        /// read.
        /// </summary>
        public int featuretypeCreate(dynamic featuretypeDetails, string licenseKey)
        {
            PostmanPat postman = new PostmanPat(WebServicesPort, WebServicesAdministration, WebServicesPassword);

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            string requestBody = serializer.Serialize(featuretypeDetails);

            try
            {
                Console.WriteLine("2BA - Vrije rubriek toevoegen");
                postman.Post("Artikel_Onderhoud_VrijeRubriek_ToevoegenWijzigen", requestBody);
                return 1;
            }
            catch (Exception e)
            {
                // Logs an empty value because no reply exists when Post throws.
                customerLog(licenseKey, "Error bij toevoegen 2BA featuretype", "");
                return -1;
            }
        }

        /// <summary>
        /// Not wrapped in try, so an exception from Post reaches the caller and nothing is logged.
        /// The licenseKey parameter is not read.
        /// </summary>
        public int vrijerubriekUpdate(dynamic vrijeRubriekDetails, string licenseKey)
        {
            PostmanPat postman = new PostmanPat(WebServicesPort, WebServicesAdministration, WebServicesPassword);

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            string requestBody = serializer.Serialize(vrijeRubriekDetails);

            // Indexing the dynamic object requires RubriekOmschrijving to be present, or the call
            // throws before anything is posted.
            Console.WriteLine("Wijzigen vrije rubriek: " + vrijeRubriekDetails["RubriekOmschrijving"]);
            postman.Post("Artikel_VrijeRubriek_Wijzigen", requestBody);
            return 1;
        }

        public int eanUpdate(dynamic eanDetails, string licenseKey)
        {
            PostmanPat postman = new PostmanPat(WebServicesPort, WebServicesAdministration, WebServicesPassword);

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            string requestBody = serializer.Serialize(eanDetails);

            // As in vrijerubriekUpdate, EanCode must exist in eanDetails or this throws before
            // posting.
            Console.WriteLine("Wijzigen EAN code: " + eanDetails["EanCode"]);
            postman.Post("Artikel_Ean_ToevoegenWijzigen", requestBody);
            return 1;
        }

        public int verwerkPrijswijzigingen()
        {
            PostmanPat postman = new PostmanPat(WebServicesPort, WebServicesAdministration, WebServicesPassword);

            Console.WriteLine("Prijswijzigingen verwerken");
            // Sends an empty JSON object, since the operation takes no input, and always reports 1
            // if Post returns.
            postman.Post("Artikel_Prijswijzigingen_Verwerken", "{}");
            return 1;
        }

        public int productCreate(dynamic productDetails, string licenseKey)
        {
            PostmanPat postman = new PostmanPat(WebServicesPort, WebServicesAdministration, WebServicesPassword);

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            string requestBody = serializer.Serialize(productDetails);

            Console.WriteLine("2BA - Artikel toevoegen/wijzigen");
            string response = postman.Post("Artikel_ToevoegenWijzigen", requestBody);

            // -1 stays the result when the reply array is empty or reading fails.
            int status = -1;

            try
            {
                var deserialized = serializer.Deserialize<dynamic>(response);
                foreach (dynamic r in deserialized)
                {
                    // Overwritten on each pass, so the last element's Status wins: a reply
                    // [{"Status":1},{"Status":3}] gives 3. A reply that is a JSON object rather
                    // than an array fails this indexing and goes to the catch.
                    status = r["Status"];
                }
            }
            catch (Exception e)
            {
                customerLog(licenseKey, "Error bij toevoegen 2BA product", response);
            }

            return status;
        }

        public int purchaseunitCreate(dynamic purchaseunitDetails, string licenseKey)
        {
            PostmanPat postman = new PostmanPat(WebServicesPort, WebServicesAdministration, WebServicesPassword);

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            string requestBody = serializer.Serialize(purchaseunitDetails);

            Console.WriteLine("2BA - Inkoopeenheid toevoegen/wijzigen");
            string response = postman.Post("Artikel_Leverancier_InkoopEenheid_ToevoegenWijzigen", requestBody);

            // Same scheme as productCreate: -1 by default, last element's Status otherwise.
            int status = -1;

            try
            {
                var deserialized = serializer.Deserialize<dynamic>(response);
                foreach (dynamic r in deserialized)
                {
                    status = r["Status"];
                }
            }
            catch (Exception e)
            {
                customerLog(licenseKey, "Error bij toevoegen 2BA inkoopeenheid", response);
            }

            return status;
        }

        public int productSupplierCreate(dynamic productSupplierDetails, string licenseKey)
        {
            PostmanPat postman = new PostmanPat(WebServicesPort, WebServicesAdministration, WebServicesPassword);

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            string requestBody = serializer.Serialize(productSupplierDetails);

            Console.WriteLine("2BA - Leverancier aan product koppelen");
            string response = postman.Post("Artikel_Leverancier_ToevoegenWijzigen", requestBody);

            // Defaults to 0, unlike productCreate and purchaseunitCreate, so an empty or
            // unreadable reply gives 0 here.
            int status = 0;

            try
            {
                var deserialized = serializer.Deserialize<dynamic>(response);
                foreach (dynamic r in deserialized)
                    status = r["Status"];
            }
            catch (Exception e)
            {
                customerLog(licenseKey, "Error bij toevoegen 2BA product", response);
            }

            return status;
        }

        /// <summary>
        /// Returns the OrderNummer of the last reply element, or 0 when none is read. Callers pass
        /// that number to orderProductCreate and orderReleaseLock.
        /// </summary>
        public int orderCreate(dynamic orderDetails, string licenseKey)
        {
            PostmanPat postman = new PostmanPat(WebServicesPort, WebServicesAdministration, WebServicesPassword);

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            string requestBody = serializer.Serialize(orderDetails);

            Console.WriteLine("Order toevoegen");
            string response = postman.Post("Order_Toevoegen", requestBody);

            int status = 0;

            try {
                var deserialized = serializer.Deserialize<dynamic>(response);
                foreach (dynamic r in deserialized)
                {
                    // The dynamic value must convert to int; a number in the reply converts, while
                    // a JSON string would throw and be logged.
                    status = r["OrderNummer"];
                }
            }
            catch (Exception e)
            {
                customerLog(licenseKey, "Error bij toevoegen order", response);
            }

            return status;
        }

        /// <summary>
        /// Writes order_id into the caller's product object before serializing, so the posted line
        /// carries the order number and the caller's object is changed too.
        /// </summary>
        public int orderProductCreate(int order_id, dynamic product, string licenseKey)
        {
            PostmanPat postman = new PostmanPat(WebServicesPort, WebServicesAdministration, WebServicesPassword);

            product["OrderNummer"] = order_id;

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            string requestBody = serializer.Serialize(product);

            Console.WriteLine("Orderregel toevoegen");
            string response = postman.Post("Order_OrderRegel_Toevoegen", requestBody);

            int status = 0;

            try
            {
                var deserialized = serializer.Deserialize<dynamic>(response);
                foreach (dynamic r in deserialized)
                {
                    // Last element's RegelNummer wins; 0 if none is read.
                    status = r["RegelNummer"];
                }
            }
            catch (Exception e)
            {
                customerLog(licenseKey, "Error bij toevoegen orderregel", response);
            }

            return status;
        }

        public string orderReleaseLock(int order_id)
        {
            PostmanPat postman = new PostmanPat(WebServicesPort, WebServicesAdministration, WebServicesPassword);

            // Built by concatenation: order 42 gives {"OrderNummer":42}. Since order_id is an int,
            // the text is always a valid number.
            string requestBody = "{\"OrderNummer\":" + order_id + "}";

            Console.WriteLine("Order Lock vrijgeven");
            string response = postman.Post("Order_LockVrijgeven", requestBody);

            // Returns the raw reply unparsed and without logging, leaving any check to the caller.
            return response;
        }
    }
}
