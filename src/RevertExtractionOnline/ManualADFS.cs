/*
 * Signs a user in through a WS-Trust security token service, then downloads files using the
 * session cookies that sign-in produces. GetToken posts a SOAP token request to the STS address in
 * office365STS. CreateRequestEnvelope builds that request unless the caller passes an envelope.
 * GetToken then cuts the compact binary token out of the reply and posts it to the site's sign-in
 * form. It follows one 301 redirect if one is returned and stores the FedAuth and rtFa cookies
 * plus the answering URI in an MsoCookies. GetFile rebuilds those two cookies for its GET request,
 * so GetToken must have produced the MsoCookies it is given. Every trace call is guarded by a null
 * check, so the tracer may be null.
 */
using System;
using System.Text;
using System.Net;
using System.IO;
using System.Security;
using Microsoft.Xrm.Sdk;

namespace RevertExtractionOnline
{
    public class ManualADFS
    {
        /// <summary>
        /// Public, static and writable, so any code can change the address GetToken posts to. The
        /// wsa:To element inside CreateRequestEnvelope's text is a separate literal and does not
        /// follow this field.
        /// </summary>
        public static string office365STS = "https://login.microsoftonline.com/extSTS.srf";

        /// <summary>
        /// May be null; each use in this class checks it first.
        /// </summary>
        ITracingService tracingService;
        public ManualADFS(ITracingService _tracingService)
        {
            tracingService = _tracingService;
        }
        /// <summary>
        /// Builds the token request by plain string joining. The user name, password and relying
        /// party are escaped for the XML, so markup characters in them stay text.
        /// </summary>
        private string CreateRequestEnvelope(string userName, string password, string relyingParty)
        {
           if (null!= this.tracingService)
            this.tracingService.Trace("starting ADFS Envelope");
            // The header carries a WS-Security UsernameToken with the credentials. The body is a
            // WS-Trust Issue request whose AppliesTo address is the relying party, which GetToken
            // fills with the site URL it was given.
            return
                @"<?xml version=""1.0"" encoding=""UTF-8""?>
            <s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/""
                        xmlns:wsp=""http://schemas.xmlsoap.org/ws/2004/09/policy""
                        xmlns:wsu=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd""
                        xmlns:wsa=""http://www.w3.org/2005/08/addressing""
                        xmlns:wsse=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd"">
              <s:Header>
                <wsa:Action s:mustUnderstand=""1"">http://schemas.xmlsoap.org/ws/2005/02/trust/RST/Issue</wsa:Action>
                <wsa:To s:mustUnderstand=""1"">https://login.microsoftonline.com/extSTS.srf</wsa:To>
                <ps:AuthInfo xmlns:ps=""http://schemas.microsoft.com/LiveID/SoapServices/v1"" Id=""PPAuthInfo"">
                  <ps:BinaryVersion>4</ps:BinaryVersion>
                  <ps:HostingApp>Managed IDCRL</ps:HostingApp>
                </ps:AuthInfo>
                <wsse:Security>
                  <wsse:UsernameToken wsu:Id=""user"">
                    <wsse:Username>" + SecurityElement.Escape(userName) + @"</wsse:Username>
                    <wsse:Password>" + SecurityElement.Escape(password) + @"</wsse:Password>
                  </wsse:UsernameToken>
                </wsse:Security>
              </s:Header>
              <s:Body>
                <wst:RequestSecurityToken xmlns:wst=""http://schemas.xmlsoap.org/ws/2005/02/trust"" Id=""RST0"">
                  <wst:RequestType>http://schemas.xmlsoap.org/ws/2005/02/trust/Issue</wst:RequestType>
                  <wsp:AppliesTo>
                    <wsa:EndpointReference>
                      <wsa:Address>" + SecurityElement.Escape(relyingParty) + @"</wsa:Address>
                    </wsa:EndpointReference>
                  </wsp:AppliesTo>
                  <wsp:PolicyReference URI=""MBI_SSL""></wsp:PolicyReference>
                </wst:RequestSecurityToken>
              </s:Body>
            </s:Envelope>";
        }

        /// <summary>
        /// Each request gets a new CookieContainer; without one, HttpWebResponse.Cookies stays
        /// empty and GetToken could not read FedAuth and rtFa. Automatic redirects are off so that
        /// GetToken can see a 301 and repost the token itself.
        /// </summary>
        private HttpWebRequest CreateWebRequest(string url, string action)
        {
            HttpWebRequest webRequest =WebRequest.Create(url) as HttpWebRequest;
            webRequest.Method = action;
            webRequest.ContentType = "application/soap+xml; charset=utf-8";
            webRequest.CookieContainer = new CookieContainer();
            webRequest.AllowAutoRedirect = false;
            webRequest.UserAgent = "Revert Extraction Online";
            return webRequest;
        }
        /// <summary>
        /// Returns an MsoCookies with FedAuth, rtFa and Host filled in. Nothing here catches, so an
        /// HTTP error status (thrown by GetResponse as WebException), a reply without the token
        /// tag, or a missing cookie reaches the caller as an exception.
        /// </summary>
        public MsoCookies GetToken(string inUserName, string inPassWord, string inSPUrl, string inAdfsEnvelope)
        {
            if (null != this.tracingService)
                this.tracingService.Trace("starting GetToken - " + inUserName + " password : ********- spurl:" + inSPUrl);
           
            var postData = string.Empty;
            // A null, empty or whitespace-only envelope counts as absent; a supplied envelope is
            // posted exactly as given, and the user name and password then go only into the trace.
            if (string.IsNullOrWhiteSpace(inAdfsEnvelope))
            {
                postData = CreateRequestEnvelope(inUserName, inPassWord, inSPUrl); 
            }
            else
            {
                postData = inAdfsEnvelope;
            }
            // Masks the password by replacing its XML-escaped form, which is how it appears in a
            // built envelope. An empty password skips the Replace call because String.Replace
            // throws on an empty search string.
            if (null != this.tracingService)
                this.tracingService.Trace("getToken  data=" + (string.IsNullOrEmpty(inPassWord) ? postData : postData.Replace(SecurityElement.Escape(inPassWord), "********")));
            var request = CreateWebRequest(office365STS, "POST");
        request.ContentType = "application/soap+xml; charset=utf-8";
            if (null != this.tracingService)
                this.tracingService.Trace("setting content we length" + postData.Length);
            // ContentLength must be the UTF-8 byte count rather than postData.Length. For example,
            // "é" is 1 char but 2 bytes, so a name containing it would leave a character-based
            // length one byte short of the body.
            request.ContentLength = System.Text.Encoding.UTF8.GetByteCount(postData);
            var token = new MsoCookies();

            string strResponse = null;
            if (null != this.tracingService)
                this.tracingService.Trace("starting encode text");
            byte[] body = System.Text.Encoding.UTF8.GetBytes(postData);
            if (null != this.tracingService)
                this.tracingService.Trace("finished encode text");

            // The body has to be fully written and the stream closed before GetResponse is called;
            // GetResponse then sends nothing more and waits for the reply.
            using (var stream = request.GetRequestStream())
            {
                if (null != this.tracingService)
                    this.tracingService.Trace("setting request stream");
                stream.Write(body, 0, body.Length);
                stream.Close();

                if (null != this.tracingService)
                    this.tracingService.Trace("starting HttpResponse");
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    System.Text.Encoding enc = null;

                    //Return the response 
                    if (null != this.tracingService)
                        this.tracingService.Trace("parsing response- starts");
                    // Decoding uses the charset named in the response headers when present.
                    // Otherwise StreamReader detects a byte order mark and falls back to UTF-8.
                    if (!string.IsNullOrEmpty(response.CharacterSet))
                    {
                        enc = System.Text.Encoding.GetEncoding(response.CharacterSet);

                        if (enc != null)
                        {
                            using (var read = new StreamReader(response.GetResponseStream(), enc))
                            {
                                strResponse = read.ReadToEnd();
                            }
                        }
                        else
                        {
                            using (var read = new StreamReader(response.GetResponseStream(), true))
                            {
                                strResponse = read.ReadToEnd();
                            }
                        }
                    }
                    else
                    {
                        using (var read = new StreamReader(response.GetResponseStream(), true))
                        {
                            strResponse = read.ReadToEnd();
                        }
                    }

                    if (null != this.tracingService)
                        this.tracingService.Trace("parsing response - response length = " + strResponse.Length);

                    // The token starts right after the opening tag of the binary security token;
                    // a response without that tag has no token.
                    const string binarySecurityTokenTag = "<wsse:BinarySecurityToken Id=\"Compact0\">";
                    var idxbinarySecurityToken = strResponse.IndexOf(binarySecurityTokenTag);
                    if (idxbinarySecurityToken < 0)
                        throw new InvalidOperationException("The sign-in response holds no binary security token.");
                    // Moves the start past the 40-character tag, so the slice begins at the token
                    // text. For example, a tag found at 500 gives a start of 540; an end marker
                    // found at 1540 then gives a 1000-character token.
                    idxbinarySecurityToken += binarySecurityTokenTag.Length;
                    // The slice ends just before the first occurrence of this marker, and the
                    // Substring length is end minus start.
                    var idxbinarySecurityTokenEnd = strResponse.IndexOf("<DesiredEncryptedData");
                    if (null != this.tracingService)
                        this.tracingService.Trace("parsing response - response - slicecut out token");
                    // postData is reused here and now holds the extracted token, which becomes the
                    // body of the sign-in post.
                    postData = strResponse.Substring(idxbinarySecurityToken, idxbinarySecurityTokenEnd - idxbinarySecurityToken);
                    if (null != this.tracingService)
                        this.tracingService.Trace("parsing response - response - token length=" + postData.Length);
                    
                }
            }

            if (null != this.tracingService)
                this.tracingService.Trace("ending response - get adsf code starting " + inSPUrl + "/_forms/default.aspx?wa=wsignin1.0" );
            // inSPUrl is joined directly to the form path, so a URL that already ends in "/"
            // produces a doubled slash in the sign-in address.
            request = CreateWebRequest(inSPUrl + "/_forms/default.aspx?wa=wsignin1.0", "POST");
            request.ContentLength = System.Text.Encoding.UTF8.GetByteCount(postData);
            if (null != this.tracingService)
                this.tracingService.Trace("ending response - strarting 2 encoding text");
            // Re-encodes body from the token text so this post carries only the token. The
            // redirect branch below reuses these same bytes.
            body = System.Text.Encoding.UTF8.GetBytes(postData);
            if (null != this.tracingService)
                this.tracingService.Trace("ending response - finished2 encoding text");

            using (var stream2 = request.GetRequestStream())
            {
                if (null != this.tracingService)
                    this.tracingService.Trace("ending response - setting request stream");
                stream2.Write(body, 0, body.Length);
                stream2.Close();

                if (null != this.tracingService)
                    this.tracingService.Trace("ending response - parsing http response 2");
                using (var response2 = (HttpWebResponse)request.GetResponse())
                {
                    // Only a 301 is followed, and only once. Any other non-error status, a 302
                    // included, is taken as the final answer and its cookies are read directly.
                    if (response2.StatusCode == HttpStatusCode.MovedPermanently)
                    {
                        if (null != this.tracingService)
                            this.tracingService.Trace("ending response - followingredirecting to --" + response2.Headers["Location"]);
                        // Posts the same token bytes to the Location header's URL. Host then
                        // records this redirected URI, so GetFile later takes the cookie domain
                        // from the redirect target.
                        var request2 = CreateWebRequest(response2.Headers["Location"], "POST");
                        using (var stream3 = request2.GetRequestStream())
                        {
                            if (null != this.tracingService)
                                this.tracingService.Trace("ending response - setting request stream3");
                            stream3.Write(body, 0, body.Length);
                            stream3.Close();

                            if (null != this.tracingService)
                                this.tracingService.Trace("ending response - parsing http response 2");

                            using (var response3 = (HttpWebResponse)request2.GetResponse())
                            {

                                if (null != this.tracingService)
                                    this.tracingService.Trace("access token-ending response saving CookieCredential");

                                // The CookieCollection indexer returns null for a name the
                                // response did not set, so .Value throws when sign-in issues no
                                // FedAuth or rtFa cookie.
                                token.FedAuth = response3.Cookies["FedAuth"].Value;
                                token.rtFa = response3.Cookies["rtFa"].Value;
                                token.Host = request2.RequestUri;                                           
                            }
                        }
                    }
                    else
                    {
                        if (null != this.tracingService)
                            this.tracingService.Trace("access token-ending response saving CookieCredential");

                        token.FedAuth = response2.Cookies["FedAuth"].Value;
                        token.rtFa = response2.Cookies["rtFa"].Value;
                        // Host is the sign-in form's URI; GetFile uses only its scheme and host,
                        // not its path.
                        token.Host = request.RequestUri;
                    }
                }
            }

            return token;
        }
        /// <summary>
        /// Downloads spUrl into a MemoryStream positioned at 0, sending FedAuth and rtFa cookies
        /// rebuilt from inCookies. Any exception, including an HTTP error status, is traced along
        /// with its inner exceptions and turned into a null return, so callers must check for null.
        /// </summary>
        [ALVORIA.CrmDataProvider.BrimeZa.MethodName("GetFile")]

        public System.IO.MemoryStream GetFile(string spUrl, MsoCookies inCookies)
        {
            try
            {
                var request = WebRequest.Create(spUrl) as HttpWebRequest;
                //Download a binary file
                request.Method = "GET";
                //Create a  cookie container
                request.CookieContainer = new CookieContainer();

                //Create a cookie for the fedauth
                Cookie samlAuth = new Cookie("FedAuth", inCookies.FedAuth);
                //Set the cookie attributes
                samlAuth.Expires = inCookies.Expires;
                // Path "/" makes each cookie apply to every path on the host.
                samlAuth.Path = "/";
                // Secure and Domain come from the URI GetToken recorded, not from spUrl. The
                // container therefore attaches the cookies only when spUrl's host matches that
                // host, and attaches a secure cookie only over https.
                samlAuth.Secure = (inCookies.Host.Scheme == "https");
                samlAuth.HttpOnly = true;
                samlAuth.Domain = inCookies.Host.Host;

                //Add the cookie to the container
                request.CookieContainer.Add(samlAuth);
                Cookie rtFa = new Cookie("rtFa", inCookies.rtFa);
                //Set the cookie attributes
                rtFa.Expires = inCookies.Expires;
                rtFa.Path = "/";
                rtFa.Secure = (inCookies.Host.Scheme == "https");
                rtFa.HttpOnly = true;
                rtFa.Domain = inCookies.Host.Host;

                //Add the cookie to the container
                request.CookieContainer.Add(rtFa);

                request.UserAgent = "Revert Extraction Online";

                //Get the response stream
                using (WebResponse response = request.GetResponse())
                {
                Stream stream = response.GetResponseStream();
                // Copies in 1024-byte chunks until Read returns 0 at end of stream. Each Write
                // uses the count actually read, since a chunk can be shorter than the buffer.
                Byte[] buffer = new Byte[1024];
                MemoryStream memStream = new MemoryStream();

                int byteCode;
                while ((byteCode = stream.Read(buffer, 0, buffer.Length)) != 0)
                {
                    memStream.Write(buffer, 0, byteCode);
                }
                // ContentLength is the header value, -1 when the server sent none, so it can
                // differ from memStream.Length.
                if (null != this.tracingService)
                    this.tracingService.Trace("response file length " + response.ContentLength + " bytes");
                stream.Close();
                // Rewinds so the caller reads from the first byte. The returned stream is not
                // disposed here and belongs to the caller.
                memStream.Seek(0, System.IO.SeekOrigin.Begin);
                if (null != this.tracingService)
                    this.tracingService.Trace("downloaded file");
                return memStream;
                }
            }
            catch (Exception ex)
            {
                if (null != this.tracingService)
                    this.tracingService.Trace(ex.ToString());
                Exception innerEx = ex.InnerException;
                // Walks the InnerException chain one level at a time until it reaches null,
                // tracing each nested exception separately.
                while (null != innerEx)
                {
                    if (null != this.tracingService)
                        this.tracingService.Trace(innerEx.ToString());
                    innerEx = innerEx.InnerException;
                }
                if (null != this.tracingService)
                    this.tracingService.Trace("download file error");


            }

            // Reached only after an exception was caught; a successful download returns from
            // inside the using block.
            return null;
        }

    }

    /// <summary>
    /// Holds the session cookies GetToken produces and GetFile consumes. Host is the URI whose
    /// scheme sets the cookies' Secure flag and whose host name becomes their domain.
    /// </summary>
    public class MsoCookies
    {
        private System.String _fedAuth;
        private System.String _rtFa;
        private System.DateTime _expires;
        private System.Uri _host;

        public MsoCookies()
        {

        }
	 
        public string FedAuth
        {
            get { return _fedAuth;}
            set { _fedAuth = value;}
        }
	 
        public string rtFa
        {
            get { return _rtFa;}
            set { _rtFa = value;}
        }
	 
        public DateTime Expires
        {
            get { return _expires;}
            set { _expires = value;}
        }
	 
        public Uri Host
        {
            get { return _host;}
            set { _host = value;}
        }
    }
}
