using System;
using System.IO;
using System.Net;
using System.Text;

namespace KingDbReader
{
    // Post een JSON body naar een King WebService: http://localhost:PORT/ADMINISTRATIE/WEBSERVICE
    class PostmanPat
    {
        private string port;
        private string administration;
        private string password;

        /// <summary>
        /// The values are stored as given and concatenated into the URL without escaping.
        /// </summary>
        public PostmanPat(string port, string administration, string password)
        {
            this.port = port;
            this.administration = administration;
            this.password = password;
        }

        public string Post(string webservice, string json)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://localhost:" + port + "/" + administration + "/" + webservice);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Headers.Add("ACCESS-TOKEN", password);

            byte[] body = Encoding.UTF8.GetBytes(json);
            // The body must be fully written before GetResponse is called.
            using (Stream requestStream = request.GetRequestStream())
            {
                requestStream.Write(body, 0, body.Length);
            }

            WebResponse response;
            try
            {
                // GetResponse throws a WebException on an HTTP error status. The filter catches
                // only exceptions that have a response, so connection failures still propagate.
                response = request.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                // King antwoordt met een foutcode en een body; die body geven we door zodat de aanroeper hem logt
                response = e.Response;
            }
            // Disposing the response releases the connection, for error responses as well.
            using (response)
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
