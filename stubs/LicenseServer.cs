// Stand-in for the licence and release server (EVBEFEN_LICENSESERVER).
// /license/check/... always refuses; /license/addCustomerLog appends the key and value it gets to
// customerlog.txt in its folder; /release/getLatest serves release.exe from its folder, else 404.
using System.IO;
using System.Collections.Specialized;
using System.Net;
using System.Web;

namespace KingDbReader.Stubs
{
    public class LicenseServer : StubServer
    {
        public LicenseServer(int port, string folder) : base(port, folder)
        {
        }

        public string CustomerLogFile
        {
            get { return Path.Combine(Folder, "customerlog.txt"); }
        }

        protected override void Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            string release = Path.Combine(Folder, "release.exe");
            if (path.StartsWith("/license/check/"))
            {
                Answer(context, 200, "Geen geldige licentie");
            }
            else if (path == "/license/addCustomerLog")
            {
                NameValueCollection data = HttpUtility.ParseQueryString(ReadBody(context));
                lock (this)
                {
                    File.AppendAllText(CustomerLogFile, "[" + data["metadata_license_key"] + "] " + data["key"] + ": " + data["value"] + "\n");
                }
                Answer(context, 200, "OK");
            }
            else if (path == "/release/getLatest" && File.Exists(release))
            {
                Answer(context, 200, File.ReadAllBytes(release));
            }
            else
            {
                Answer(context, 404, "Niet gevonden");
            }
        }
    }
}
