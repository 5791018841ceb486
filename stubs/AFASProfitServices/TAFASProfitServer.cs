// Stand-in for the AFAS Profit REST services: serves metainfo and GetConnector pages from a JSON
// data file (the token XML and each connector's rows) and refuses any other AfasToken.
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace AFASProfitServices
{
    public class TAFASProfitServer
    {
        public const string cDefaultPrefix = "http://localhost:8090/profitrestservices/";
        public static readonly string cDefaultDataFile = Path.Combine(AppContext.BaseDirectory, "data.json");

        private readonly HttpListener mListener = new HttpListener();
        private readonly JObject mData;
        private readonly string mBasePath;
        private readonly string mAuthorization;

        public TAFASProfitServer(string aDataFile, string aPrefix)
        {
            mData = JObject.Parse(File.ReadAllText(aDataFile));
            mListener.Prefixes.Add(aPrefix);
            mBasePath = new Uri(aPrefix).AbsolutePath;
            mAuthorization = "AfasToken " + Convert.ToBase64String(Encoding.ASCII.GetBytes((string)mData["TokenXml"]));
        }

        public static void Main(string[] aArgs)
        {
            string prefix = aArgs.Length > 1 ? aArgs[1] : cDefaultPrefix;
            new TAFASProfitServer(aArgs.Length > 0 ? aArgs[0] : cDefaultDataFile, prefix).Start();
            Console.WriteLine("Listening on " + prefix + " until stopped.");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            mListener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            mListener.Stop();
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = mListener.GetContext();
                }
                catch (Exception)
                {
                    // Stop ends the wait with an exception, at times before IsListening turns false.
                    return;
                }
                Answer(context);
            }
        }

        private void Answer(HttpListenerContext aContext)
        {
            HttpListenerRequest request = aContext.Request;
            string path = request.Url.AbsolutePath.Substring(mBasePath.Length);
            JObject connectors = (JObject)mData["Connectors"];
            JObject body = null;
            int status = 200;
            if (request.Headers["Authorization"] != mAuthorization)
            {
                status = 401;
            }
            else if (path == "metainfo")
            {
                body = new JObject { ["getConnectors"] = new JArray(connectors.Properties().Select(c => new JObject { ["id"] = c.Name })) };
            }
            else if (path.StartsWith("connectors/") && (connectors[path.Substring("connectors/".Length)] is JArray rows))
            {
                // Without skip or take, the rows are served from the first to the last.
                int skip = int.TryParse(request.QueryString["skip"], out int s) ? s : 0;
                int take = int.TryParse(request.QueryString["take"], out int t) ? t : rows.Count;
                body = new JObject { ["skip"] = skip, ["take"] = take, ["rows"] = new JArray(rows.Skip(skip).Take(take)) };
            }
            else
            {
                status = 404;
            }
            Console.WriteLine("{0} {1}{2}", status, request.Url.AbsolutePath, request.Url.Query);
            aContext.Response.StatusCode = status;
            if (body != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body.ToString());
                aContext.Response.ContentType = "application/json";
                aContext.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            aContext.Response.Close();
        }
    }
}
