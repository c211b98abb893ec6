/*
 * Pushes pending sales orders from a remote order source into a local order webservice and reports
 * the assigned numbers back. It first probes the local webservice on the configured port, then
 * fetches pending orders as JSON and creates each order and its lines through the
 * WebserviceConnector. Each new ID goes back to the remote source through sendUpdate, and the
 * order lock is released afterwards. It returns the number of the first order created, or 0 when
 * nothing was created or any step failed.
 */
using System;
using System.Net;

namespace KingDbReader
{
    public partial class Program
    {
        public static int webservices(string WebServicesPort, string WebServicesAdministration, string WebServicesPassword, string UpdateURL, string LicenseKey)
        {
            // The configured password is decrypted here with Cryptor before the connector is
            // built.
            WebserviceConnector webservice           = new WebserviceConnector(WebServicesPort, WebServicesAdministration, Cryptor.DecryptString(WebServicesPassword));
            Console.WriteLine("King WebServices: localhost:" + WebServicesPort);
            Console.WriteLine("Evbefen WebServiceConnector: " + UpdateURL);

            // Every later request appends parameters with "&", so the key must be the first query
            // parameter, added here with "?".
            UpdateURL                           = UpdateURL + "?key=" + LicenseKey;
            try
            {
                // This is only a reachability probe: the response body is ignored, and any
                // exception means the local webservice is not running, so the method returns 0
                // early.
                new WebClient().DownloadString("http://localhost:" + WebServicesPort);
            }
            catch (Exception)
            {
                Console.WriteLine("Er kon geen verbinding tot stand worden gebracht met de King Webservices.");
                return 0;
            }

            int orderID                         = 0;
            int orderProductID                  = 0;
            try
            {
                string orders                   = new WebClient().DownloadString(UpdateURL + "&request=verkooporders");
                // An empty JSON array means there is nothing to import, so deserialisation is
                // skipped.
                if (orders != "[]")
                {
                    var js                      = new System.Web.Script.Serialization.JavaScriptSerializer();
                    dynamic convertOrders       = js.Deserialize<dynamic>(orders);
                    orderID                     = 0; orderProductID = 0;

                    foreach (var order in convertOrders["orders"])
                    {
                        orderID                 = webservice.orderCreate(order["order"], LicenseKey);
                        // The remote order ID is reported before the success check, so a failed
                        // create is also reported, carrying whatever value orderCreate returned.
                        sendUpdate(UpdateURL, "order", int.Parse(order["metadata"]["evbefen_order_id"]), orderID);
                        if (orderID > 0)
                        {
                            foreach (var products in order["products"])
                            {
                                orderProductID  = webservice.orderProductCreate(orderID, products["orderregel"], LicenseKey);
                                // Every line is created, but only lines of type "ART" have their
                                // new ID reported back.
                                if (products["orderregel"]["RegelSoort"] == "ART")
                                {
                                    sendUpdate(UpdateURL, "orderproduct", int.Parse(products["metadata"]["evbefen_orderproduct_id"]), orderProductID);
                                }
                            }
                            // The method returns after the first order created with a positive ID,
                            // and the remaining orders wait for a later call. ProcessConfig
                            // supplies those calls with its 20-round loop.
                            webservice.orderReleaseLock(orderID); return orderID;
                        }
                        else
                        {
                            // After a failed create, the lock is still released and the newest 50
                            // Application event log entries are sent to the customer log.
                            Console.WriteLine("Er is iets misgegaan bij het wegschrijven van een order."); webservice.orderReleaseLock(orderID);
                            customerLog(LicenseKey, "application_eventlog", getEventLog("Application"));
                        }
                    }
                }
                else { Console.WriteLine("Geen orders te verwerken."); }
            }
            catch (Exception orderException)
            {
                // orderID holds the last value assigned, which is 0 if the failure happened before
                // any order was created.
                Console.WriteLine("Er is iets misgegaan met het inschieten van de orders vanuit Evbefen naar de King Webservices: " + orderException); webservice.orderReleaseLock(orderID); return 0;
            }

            return 0;
        }
    }
}
