// Stand-in for a PNAgent server, which brokers sessions on other machines and is outside this
// project. It listens on 127.0.0.1 at the port it is given and answers from the files of a data
// directory:
//   config.xml    served as it is, but every *Location on this server's own address;
//   apps.xml      an AppDataSet of the apps it publishes; on an AppData, scope="$PRELAUNCH$" puts
//                 the app in the prelaunch scope, unavailable="N" makes a launch wait N seconds
//                 (answered with a retry key, then served when that key comes back), and
//                 error="ID" answers every launch with that DPErrorId;
//   sessions.xml  the user's sessions: Session elements of type disconnected or active, each
//                 with SessionId, InName and HostId;
//   users.xml     the users it knows: User name, password, domain and an optional state
//                 (PasswordMustChange, Expired, LockedOut, Disabled, OutsideLogonHours).
// Every request must carry the credentials of a known user in good standing; other requests get
// the DPErrorId header that names what is wrong.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace PNAgentServer
{
    public sealed class Server : IDisposable
    {
        static readonly Dictionary<string, string> UserStateErrors = new Dictionary<string, string>
        {
            { "PasswordMustChange", "CharlotteErrorCredentialsMustChange" },
            { "Expired", "CharlotteErrorCredentialsExpired" },
            { "LockedOut", "CharlotteErrorAccountLockedOut" },
            { "Disabled", "CharlotteErrorAccountDisabled" },
            { "OutsideLogonHours", "CharlotteErrorInvalidLogonHours" },
        };

        readonly HttpListener listener = new HttpListener();
        readonly string dataDirectory;
        readonly Dictionary<string, string> retryKeys = new Dictionary<string, string>();

        public Server(int port, string dataDirectory)
        {
            this.dataDirectory = dataDirectory;
            BaseAddress = new Uri($"http://127.0.0.1:{port}/");
            listener.Prefixes.Add(BaseAddress.ToString());
            listener.Start();
            new Thread(Serve) { IsBackground = true, Name = "PNAgentServer" }.Start();
        }

        public Uri BaseAddress { get; private set; }

        public Uri ConfigUrl => new Uri(BaseAddress, "config.xml");

        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: PNAgentServer.exe PORT DATA-DIRECTORY");
                Environment.Exit(2);
            }
            using (var server = new Server(int.Parse(args[0]), args[1]))
            {
                Console.WriteLine("Serving " + server.ConfigUrl + " until stopped");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return;
                }
                try
                {
                    Answer(context);
                }
                catch (Exception e)
                {
                    Reply(context, 500, "text/plain", e.Message);
                }
            }
        }

        XElement Data(string file)
        {
            return XElement.Load(Path.Combine(dataDirectory, file));
        }

        void Answer(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath.Trim('/');
            if (path == "config.xml")
            {
                XElement config = Data("config.xml");
                foreach (XElement location in config.Descendants().Where(e => e.Name.LocalName.EndsWith("Location") && !e.HasElements))
                    location.Value = new Uri(BaseAddress, new Uri(location.Value).PathAndQuery).ToString();
                Reply(context, 200, "text/xml", config.ToString());
                return;
            }

            XElement request;
            using (var reader = XmlReader.Create(context.Request.InputStream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore }))
                request = XElement.Load(reader);
            string credentialsError = CheckCredentials(request.Descendants("Credentials").FirstOrDefault());
            if (credentialsError != null)
            {
                Error(context, 403, credentialsError);
                return;
            }
            switch (path)
            {
                case "enum":
                    Enumerate(context, request);
                    break;
                case "launch":
                    Launch(context, request);
                    break;
                case "reconnect":
                    Reconnect(context, request);
                    break;
                default:
                    Reply(context, 404, "text/plain", "no such request");
                    break;
            }
        }

        string CheckCredentials(XElement credentials)
        {
            string name = (string)credentials?.Element("UserName");
            XElement user = Data("users.xml").Elements("User").FirstOrDefault(u => (string)u.Attribute("name") == name);
            if (user == null || (string)user.Attribute("password") != (string)credentials.Element("Password")
                || !string.Equals((string)user.Attribute("domain") ?? "", (string)credentials.Element("Domain") ?? "", StringComparison.OrdinalIgnoreCase))
                return "CharlotteErrorBadCredentials";
            string state = (string)user.Attribute("state");
            return state == null ? null : UserStateErrors[state];
        }

        /// <summary>
        /// The apps of the requested scope, or the one named by AppName.
        /// </summary>
        void Enumerate(HttpListenerContext context, XElement request)
        {
            XElement apps = Data("apps.xml");
            string scope = ((string)request.Descendants("Scope").FirstOrDefault() ?? "").Trim();
            string appName = (string)request.Descendants("AppName").FirstOrDefault();
            foreach (XElement app in apps.Elements("AppData").ToList())
            {
                bool keep = appName != null
                    ? (string)app.Element("InName") == appName
                    : ((string)app.Attribute("scope") ?? "") == scope;
                if (!keep)
                    app.Remove();
            }
            Reply(context, 200, "text/xml", new XElement("NFuseProtocol", new XAttribute("version", "4.1"),
                new XElement("ResponseAppData", apps)).ToString());
        }

        /// <summary>
        /// An ICA file for ica30, a RAD file for rade; with a HostId and SessionId, the file
        /// reconnects that session.
        /// </summary>
        void Launch(HttpListenerContext context, XElement request)
        {
            string name = (string)request.Element("Resource");
            XElement app = Data("apps.xml").Elements("AppData").FirstOrDefault(a => (string)a.Element("InName") == name);
            if (app == null)
            {
                Error(context, 404, "AppRemoved");
                return;
            }
            string error = (string)app.Attribute("error");
            if (error != null)
            {
                Error(context, 403, error);
                return;
            }
            string wait = (string)app.Attribute("unavailable");
            string key;
            lock (retryKeys)
            {
                if (wait != null && !(retryKeys.TryGetValue(name, out key) && key == ((string)request.Element("retryKey"))?.Trim()))
                {
                    retryKeys[name] = key = Guid.NewGuid().ToString("N");
                    context.Response.AddHeader("Retry-After", wait);
                    context.Response.AddHeader("RetryKey", key);
                    Error(context, 403, "ResourceUnavailable");
                    return;
                }
            }

            string friendlyName = (string)app.Element("FName") ?? name;
            if ((string)request.Element("ClientType") == "rade")
            {
                Reply(context, 200, "text/plain", $"[RadeSession]\r\nApplication={name}\r\nTitle={friendlyName}\r\nServer={BaseAddress.Host}\r\n");
                return;
            }
            var ica = new StringBuilder();
            ica.Append($"[ApplicationServers]\r\n{friendlyName}=\r\n\r\n[{friendlyName}]\r\n");
            ica.Append($"Address={(string)request.Element("HostId") ?? (string)app.Element("Address") ?? BaseAddress.Host}\r\n");
            ica.Append($"InitialProgram=#{name}\r\nTitle={friendlyName}\r\n");
            string session = (string)request.Element("SessionId");
            if (session != null)
                ica.Append($"SessionId={session}\r\n");
            ica.Append($"LaunchReference={Guid.NewGuid():N}\r\n");
            Reply(context, 200, "application/x-ica", ica.ToString());
        }

        void Reconnect(HttpListenerContext context, XElement request)
        {
            var types = request.Descendants("SessionType").Select(t => t.Value).ToList();
            var sessions = Data("sessions.xml").Elements("Session").Where(s => types.Contains((string)s.Attribute("type")));
            Reply(context, 200, "text/xml", new XElement("NFuseProtocol", new XAttribute("version", "4.1"),
                new XElement("ResponseReconnectSessionData", new XElement("AppDataSet",
                    sessions.Select(s => new XElement("AppData", s.Element("SessionId"), s.Element("InName"), s.Element("HostId")))))).ToString());
        }

        static void Error(HttpListenerContext context, int status, string errorId)
        {
            context.Response.AddHeader("DPErrorId", errorId);
            Reply(context, status, "text/plain", errorId);
        }

        static void Reply(HttpListenerContext context, int status, string contentType, string body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            if (listener.IsListening)
                listener.Close();
        }
    }
}
