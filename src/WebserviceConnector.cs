using System;
using System.Collections.Specialized;
using System.Net;
using System.Web.Script.Serialization;

namespace KingDbReader
{
    class WebserviceConnector
    {
        public string WebServicesPort;
        public string WebServicesAdministration;
        public string WebServicesPassword;

        public WebserviceConnector(string port, string administration, string password)
        {
            WebServicesPort = port;
            WebServicesAdministration = administration;
            WebServicesPassword = password;
        }

        private static Boolean customerLog(string license, string key, string value)
        {
            using (WebClient myWebClient = new WebClient())
            {
                NameValueCollection nvc = new NameValueCollection();
                nvc.Add("metadata_license_key", license);
                nvc.Add("key", key);
                nvc.Add("value", value);

                byte[] responsebytes = myWebClient.UploadValues(Program.LicenseServer + "/license/addCustomerLog", "POST", nvc);

                string result = System.Text.Encoding.UTF8.GetString(responsebytes);
            }
            return true;
        }


        public int supplierCreate(dynamic supplierDetails, string licenseKey)
        {
            PostmanPat postman = new PostmanPat(WebServicesPort, WebServicesAdministration, WebServicesPassword);

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            string salesProductDetailsJSON = serializer.Serialize(supplierDetails);

            Console.WriteLine("2BA - Crediteur/leverancier toevoegen");
            string salesEntryResult = postman.Post("Crediteur_ToevoegenWijzigen", salesProductDetailsJSON);

            try
            {
                var deserialized = serializer.Deserialize<dynamic>(salesEntryResult);
                foreach (dynamic r in deserialized)
                {
                    return int.Parse(r["CrediteurNummer"]);
                }
            }
            catch (Exception e)
            {
                customerLog(licenseKey, "Error bij toevoegen 2BA leverancier", salesEntryResult);
                return -1;
            }
            return -1;
        }

        public int featuretypeCreate(dynamic supplierDetails, string licenseKey)
        {
            PostmanPat postman = new PostmanPat(WebServicesPort, WebServicesAdministration, WebServicesPassword);

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            string salesProductDetailsJSON = serializer.Serialize(supplierDetails);

            try
            {
                Console.WriteLine("2BA - Vrije rubriek toevoegen");
                postman.Post("Artikel_Onderhoud_VrijeRubriek_ToevoegenWijzigen", salesProductDetailsJSON);
                return 1;
            }
            catch (Exception e)
            {
                customerLog(licenseKey, "Error bij toevoegen 2BA featuretype", "");
                return -1;
            }
        }

        public int vrijerubriekUpdate(dynamic supplierDetails, string licenseKey)
        {
            PostmanPat postman = new PostmanPat(WebServicesPort, WebServicesAdministration, WebServicesPassword);

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            string salesProductDetailsJSON = serializer.Serialize(supplierDetails);

            Console.WriteLine("Wijzigen vrije rubriek: " + supplierDetails["RubriekOmschrijving"]);
            postman.Post("Artikel_VrijeRubriek_Wijzigen", salesProductDetailsJSON);
            return 1;
        }

        public int eanUpdate(dynamic supplierDetails, string licenseKey)
        {
            PostmanPat postman = new PostmanPat(WebServicesPort, WebServicesAdministration, WebServicesPassword);

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            string salesProductDetailsJSON = serializer.Serialize(supplierDetails);

            Console.WriteLine("Wijzigen EAN code: " + supplierDetails["EanCode"]);
            postman.Post("Artikel_Ean_ToevoegenWijzigen", salesProductDetailsJSON);
            return 1;
        }

        public int verwerkPrijswijzigingen()
        {
            PostmanPat postman = new PostmanPat(WebServicesPort, WebServicesAdministration, WebServicesPassword);

            Console.WriteLine("Prijswijzigingen verwerken");
            postman.Post("Artikel_Prijswijzigingen_Verwerken", "{}");
            return 1;
        }

        public int productCreate(dynamic supplierDetails, string licenseKey)
        {
            PostmanPat postman = new PostmanPat(WebServicesPort, WebServicesAdministration, WebServicesPassword);

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            string salesProductDetailsJSON = serializer.Serialize(supplierDetails);

            Console.WriteLine("2BA - Artikel toevoegen/wijzigen");
            string salesEntryResult = postman.Post("Artikel_ToevoegenWijzigen", salesProductDetailsJSON);

            int status = -1;

            try
            {
                var deserialized = serializer.Deserialize<dynamic>(salesEntryResult);
                foreach (dynamic r in deserialized)
                {
                    int msg_status = r["Status"];
                    status = msg_status;
                }
            }
            catch (Exception e)
            {
                customerLog(licenseKey, "Error bij toevoegen 2BA product", salesEntryResult);
            }

            return status;
        }

        public int purchaseunitCreate(dynamic supplierDetails, string licenseKey)
        {
            PostmanPat postman = new PostmanPat(WebServicesPort, WebServicesAdministration, WebServicesPassword);

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            string salesProductDetailsJSON = serializer.Serialize(supplierDetails);

            Console.WriteLine("2BA - Inkoopeenheid toevoegen/wijzigen");
            string salesEntryResult = postman.Post("Artikel_Leverancier_InkoopEenheid_ToevoegenWijzigen", salesProductDetailsJSON);

            int status = -1;

            try
            {
                var deserialized = serializer.Deserialize<dynamic>(salesEntryResult);
                foreach (dynamic r in deserialized)
                {
                    int msg_status = r["Status"];
                    status = msg_status;
                }
            }
            catch (Exception e)
            {
                customerLog(licenseKey, "Error bij toevoegen 2BA inkoopeenheid", salesEntryResult);
            }

            return status;
        }

        public int productSupplierCreate(dynamic supplierDetails, string licenseKey)
        {
            PostmanPat postman = new PostmanPat(WebServicesPort, WebServicesAdministration, WebServicesPassword);

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            string salesProductDetailsJSON = serializer.Serialize(supplierDetails);

            Console.WriteLine("2BA - Leverancier aan product koppelen");
            string salesEntryResult = postman.Post("Artikel_Leverancier_ToevoegenWijzigen", salesProductDetailsJSON);

            int status = 0;

            try
            {
                var deserialized = serializer.Deserialize<dynamic>(salesEntryResult);
                foreach (dynamic r in deserialized)
                    status = r["Status"];
            }
            catch (Exception e)
            {
                customerLog(licenseKey, "Error bij toevoegen 2BA product", salesEntryResult);
            }

            return status;
        }

        public int orderCreate(dynamic orderDetails, string licenseKey)
        {
            PostmanPat postman = new PostmanPat(WebServicesPort, WebServicesAdministration, WebServicesPassword);

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            string salesProductDetailsJSON = serializer.Serialize(orderDetails);

            Console.WriteLine("Order toevoegen");
            string salesEntryResult = postman.Post("Order_Toevoegen", salesProductDetailsJSON);

            int status = 0;

            try {
                var deserialized = serializer.Deserialize<dynamic>(salesEntryResult);
                foreach (dynamic r in deserialized)
                {
                    status = r["OrderNummer"];
                }
            }
            catch (Exception e)
            {
                customerLog(licenseKey, "Error bij toevoegen order", salesEntryResult);
            }

            return status;
        }

        public int orderProductCreate(int order_id, dynamic product, string licenseKey)
        {
            PostmanPat postman = new PostmanPat(WebServicesPort, WebServicesAdministration, WebServicesPassword);

            product["OrderNummer"] = order_id;

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            string salesProductDetailsJSON = serializer.Serialize(product);

            Console.WriteLine("Orderregel toevoegen");
            string salesEntryResult = postman.Post("Order_OrderRegel_Toevoegen", salesProductDetailsJSON);

            int status = 0;

            try
            {
                var deserialized = serializer.Deserialize<dynamic>(salesEntryResult);
                foreach (dynamic r in deserialized)
                {
                    status = r["RegelNummer"];
                }
            }
            catch (Exception e)
            {
                customerLog(licenseKey, "Error bij toevoegen orderregel", salesEntryResult);
            }

            return status;
        }

        public string orderReleaseLock(int order_id)
        {
            PostmanPat postman = new PostmanPat(WebServicesPort, WebServicesAdministration, WebServicesPassword);

            string request_body = "{\"OrderNummer\":" + order_id + "}";

            Console.WriteLine("Order Lock vrijgeven");
            string salesEntryResult = postman.Post("Order_LockVrijgeven", request_body);

            return salesEntryResult;
        }
    }
}
