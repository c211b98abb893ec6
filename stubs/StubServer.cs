// Stand-in helper: the small HTTP host on a loopback port that the stand-ins for
// King WebServices, the Evbefen hub and the licence server run on (HttpListener).
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace KingDbReader.Stubs
{
    public abstract class StubServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly string Folder;

        protected StubServer(int port, string folder)
        {
            Folder = folder;
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Handle(context);
                }
                catch (Exception e)
                {
                    Answer(context, 500, e.Message);
                }
            }
        }

        protected abstract void Handle(HttpListenerContext context);

        protected static string ReadBody(HttpListenerContext context)
        {
            using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        protected static void Answer(HttpListenerContext context, int status, string body)
        {
            Answer(context, status, Encoding.UTF8.GetBytes(body));
        }

        protected static void Answer(HttpListenerContext context, int status, byte[] body)
        {
            context.Response.StatusCode = status;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
