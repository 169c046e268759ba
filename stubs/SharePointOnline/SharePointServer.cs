// Stand-in for SharePoint Online with its sign-in service: one server on 127.0.0.1 that serves the
// files of one folder to one user. It answers the token request (/extSTS.srf), the sign-in post
// that trades an issued token for the FedAuth and rtFa cookies, and file GETs that carry those
// cookies or the user's Basic credentials.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace SharePointOnline
{
    public class SharePointServer
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string folder;
        private readonly string userName;
        private readonly string password;
        private readonly HashSet<string> tokens = new HashSet<string>();
        private readonly HashSet<string> sessions = new HashSet<string>();

        public SharePointServer(int port, string folder, string userName, string password)
        {
            // The server listens on plain HTTP on the loopback address only, whereas SharePoint
            // Online is served over HTTPS.
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            this.folder = folder;
            this.userName = userName;
            this.password = password;
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var context = listener.GetContext();
                    lock (tokens)
                    {
                        Answer(context.Request, context.Response);
                    }
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        private void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            var body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            var path = request.Url.AbsolutePath;
            // The token service answers on the same host and port as the site, whereas SharePoint
            // Online signs users in through a separate sign-in host.
            if (request.HttpMethod == "POST" && path == "/extSTS.srf")
            {
                string user = null, pass = null;
                try
                {
                    var envelope = XDocument.Parse(body);
                    user = (string)envelope.Descendants().FirstOrDefault(element => element.Name.LocalName == "Username");
                    pass = (string)envelope.Descendants().FirstOrDefault(element => element.Name.LocalName == "Password");
                }
                catch (XmlException)
                {
                }
                if (user != userName || pass != password)
                {
                    Write(response, 500, "<S:Fault><S:Reason>Invalid user name or password</S:Reason></S:Fault>");
                    return;
                }
                var token = "t=" + Guid.NewGuid().ToString("N");
                tokens.Add(token);
                // The client takes the token from right after the opening tag up to
                // <DesiredEncryptedData.
                Write(response, 200, "<S:Envelope><S:Body><wsse:BinarySecurityToken Id=\"Compact0\">"
                    + token + "<DesiredEncryptedData/></wsse:BinarySecurityToken></S:Body></S:Envelope>");
            }
            else if (request.HttpMethod == "POST" && path == "/_forms/default.aspx")
            {
                if (!tokens.Remove(body))
                {
                    Write(response, 403, "Unknown token");
                    return;
                }
                var fedAuth = Guid.NewGuid().ToString("N");
                var rtFa = Guid.NewGuid().ToString("N");
                sessions.Add(fedAuth + "|" + rtFa);
                // Mono joins the values of one header name, so each cookie gets a header of its own.
                response.Headers.Add("Set-Cookie: FedAuth=" + fedAuth + "; path=/");
                response.Headers.Add("Set-Cookie: rtFa=" + rtFa + "; path=/");
                Write(response, 200, "Signed in");
            }
            else
            {
                var fedAuthCookie = request.Cookies["FedAuth"];
                var rtFaCookie = request.Cookies["rtFa"];
                var basic = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + password));
                if (!(fedAuthCookie != null && rtFaCookie != null && sessions.Contains(fedAuthCookie.Value + "|" + rtFaCookie.Value))
                    && request.Headers["Authorization"] != basic)
                {
                    response.AddHeader("WWW-Authenticate", "Basic realm=\"SharePoint\"");
                    Write(response, 401, "Unauthorized");
                    return;
                }
                // Files come straight from one local folder by path. There is no site or library
                // structure and no per-file permission check, unlike SharePoint Online.
                var file = Path.Combine(folder, Uri.UnescapeDataString(path.TrimStart('/')));
                if (!File.Exists(file))
                {
                    Write(response, 404, "Not found");
                    return;
                }
                var content = File.ReadAllBytes(file);
                response.ContentLength64 = content.Length;
                response.OutputStream.Write(content, 0, content.Length);
            }
        }

        private static void Write(HttpListenerResponse response, int status, string text)
        {
            var content = Encoding.UTF8.GetBytes(text);
            response.StatusCode = status;
            response.ContentType = "text/xml; charset=utf-8";
            response.ContentLength64 = content.Length;
            response.OutputStream.Write(content, 0, content.Length);
        }
    }
}
