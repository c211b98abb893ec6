// Stand-in for King WebServices (the local King ERP web services, http://localhost:PORT/ADMINISTRATION/NAME).
// Checks the administration and the ACCESS-TOKEN, keeps in memory what the calls add and
// answers as King does: a JSON array of one object, Status 0 or Status with FoutCode and FoutMelding.
using System;
using System.Collections.Generic;
using System.Net;
using System.Web.Script.Serialization;

namespace KingDbReader.Stubs
{
    public class KingWebServices : StubServer
    {
        private readonly string administration;
        private readonly string accessToken;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private int lastCrediteur = 1000;
        private int lastOrder = 0;

        // Per webservice the bodies of the calls that added or changed something
        public readonly Dictionary<string, List<Dictionary<string, object>>> Added = new Dictionary<string, List<Dictionary<string, object>>>();
        // Per OrderNummer: its order lines and whether the order is locked
        public readonly Dictionary<int, List<Dictionary<string, object>>> OrderLines = new Dictionary<int, List<Dictionary<string, object>>>();
        public readonly Dictionary<int, bool> OrderLocked = new Dictionary<int, bool>();

        public KingWebServices(int port, string administration, string accessToken) : base(port, null)
        {
            this.administration = administration;
            this.accessToken = accessToken;
        }

        protected override void Handle(HttpListenerContext context)
        {
            if (context.Request.HttpMethod == "GET")
            {
                Answer(context, 200, "King WebServices");
                return;
            }
            string[] path = context.Request.Url.AbsolutePath.Trim('/').Split('/');
            if (path.Length != 2 || path[0] != administration || context.Request.Headers["ACCESS-TOKEN"] != accessToken)
            {
                Answer(context, 401, Error(401, "Geen toegang tot administratie " + path[0]));
                return;
            }
            string body = ReadBody(context);
            string answer;
            lock (this)
            {
                answer = Call(path[1], json.Deserialize<Dictionary<string, object>>(body));
            }
            Console.WriteLine("King WebServices " + path[1] + " " + body + " -> " + answer);
            Answer(context, 200, answer);
        }

        private string Call(string webservice, Dictionary<string, object> data)
        {
            int order = data.ContainsKey("OrderNummer") ? Convert.ToInt32(data["OrderNummer"]) : 0;
            switch (webservice)
            {
                case "Crediteur_ToevoegenWijzigen":
                    Add(webservice, data);
                    return Done("CrediteurNummer", (++lastCrediteur).ToString());
                case "Artikel_Onderhoud_VrijeRubriek_ToevoegenWijzigen":
                case "Artikel_VrijeRubriek_Wijzigen":
                case "Artikel_ToevoegenWijzigen":
                case "Artikel_Ean_ToevoegenWijzigen":
                case "Artikel_Leverancier_ToevoegenWijzigen":
                case "Artikel_Leverancier_InkoopEenheid_ToevoegenWijzigen":
                case "Artikel_Prijswijzigingen_Verwerken":
                    Add(webservice, data);
                    return Done(null, null);
                case "Order_Toevoegen":
                    Add(webservice, data);
                    order = ++lastOrder;
                    OrderLines[order] = new List<Dictionary<string, object>>();
                    OrderLocked[order] = true;
                    return Done("OrderNummer", order);
                case "Order_OrderRegel_Toevoegen":
                    if (!OrderLines.ContainsKey(order))
                    {
                        return Error(2, "Order " + order + " bestaat niet");
                    }
                    OrderLines[order].Add(data);
                    return Done("RegelNummer", OrderLines[order].Count);
                case "Order_LockVrijgeven":
                    if (!OrderLocked.ContainsKey(order))
                    {
                        return Error(2, "Order " + order + " bestaat niet");
                    }
                    OrderLocked[order] = false;
                    return Done("OrderNummer", order);
                default:
                    return Error(404, "Onbekende webservice " + webservice);
            }
        }

        private void Add(string webservice, Dictionary<string, object> data)
        {
            if (!Added.ContainsKey(webservice))
            {
                Added[webservice] = new List<Dictionary<string, object>>();
            }
            Added[webservice].Add(data);
        }

        private string Done(string numberName, object number)
        {
            Dictionary<string, object> result = new Dictionary<string, object> { { "Status", 0 } };
            if (numberName != null)
            {
                result[numberName] = number;
            }
            return json.Serialize(new[] { result });
        }

        private string Error(int code, string message)
        {
            return json.Serialize(new[] { new Dictionary<string, object> { { "Status", 1 }, { "FoutCode", code }, { "FoutMelding", message } } });
        }
    }
}
