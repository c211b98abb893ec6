// Stand-in for the Evbefen web shop's hub (the RequestURL, ReportURL and UpdateURL of an .ini, on one port).
// Serves from its folder what is put there: a file named after the query's `request` or `mode`
// ("[]" when there is none), `check_fullsync` ("0" when there is none), else the file the path names
// (the table list, images). Stores what it receives under received/: each posted xml, base64-decoded,
// after the query it came with, and each request=update in received/updates.txt.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

namespace KingDbReader.Stubs
{
    public class EvbefenHub : StubServer
    {
        public EvbefenHub(int port, string folder) : base(port, folder)
        {
        }

        public string ReceivedFolder
        {
            get { return Path.Combine(Folder, "received"); }
        }

        protected override void Handle(HttpListenerContext context)
        {
            NameValueCollection query = context.Request.QueryString;
            Directory.CreateDirectory(ReceivedFolder);
            if (context.Request.HttpMethod == "POST")
            {
                string xml = Encoding.UTF8.GetString(Convert.FromBase64String(HttpUtility.ParseQueryString(ReadBody(context))["xml"]));
                lock (this)
                {
                    string file = Path.Combine(ReceivedFolder, (Directory.GetFiles(ReceivedFolder, "*.xml").Length + 1).ToString("D4") + ".xml");
                    File.WriteAllText(file, context.Request.Url.Query + "\n" + xml);
                }
                Answer(context, 200, "OK");
                return;
            }
            if (query["request"] == "update")
            {
                lock (this)
                {
                    File.AppendAllText(Path.Combine(ReceivedFolder, "updates.txt"), context.Request.Url.Query + "\n");
                }
                Answer(context, 200, "OK");
                return;
            }

            string name = query["request"] ?? query["mode"] ?? (query["check_fullsync"] != null ? "check_fullsync" : Path.GetFileName(context.Request.Url.AbsolutePath));
            string path = Path.Combine(Folder, name);
            if (name != "" && File.Exists(path))
            {
                Answer(context, 200, File.ReadAllBytes(path));
            }
            else if (query["request"] != null || query["mode"] != null)
            {
                Answer(context, 200, "[]");
            }
            else if (query["check_fullsync"] != null)
            {
                Answer(context, 200, "0");
            }
            else
            {
                Answer(context, 404, "Niet gevonden: " + name);
            }
        }
    }
}
