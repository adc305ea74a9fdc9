// Stand-in for the registration server (the mobile platform server) and its gateway: a small
// loopback HTTP server that keeps application connections in memory and computes each answer from
// the request: the versions probe, $metadata, create, read, update and delete of
// odata/applications/{version}/{appId}/Connections, the gateway ping sap/bc/ping, the usage upload
// (a POST to a path ending in clientusage) and, in relay mode, the Apache relay server paths.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Stubs.Server
{
    public sealed class RegistrationServer : IDisposable
    {
        public const string RelayPrefix = "cli/iarelayserver/";
        private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
        private static readonly XNamespace D = "http://schemas.microsoft.com/ado/2007/08/dataservices";
        private static readonly XNamespace M = "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata";
        private static readonly string[] DeviceProperties = { "DeviceType", "DeviceModel", "DeviceSubType", "DevicePhoneNumber", "DeviceIMSI" };

        private readonly TcpListener listener;
        private readonly bool relay;
        private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, object>> connections = new ConcurrentDictionary<string, ConcurrentDictionary<string, object>>();
        private readonly ConcurrentDictionary<string, string> passwords = new ConcurrentDictionary<string, string>();
        private int uploadedReports, uploadedRecords;

        // Settings that every connection shares; tests may change them (e.g. the password policy).
        public ConcurrentDictionary<string, object> ApplicationSettings { get; } = new ConcurrentDictionary<string, object>(new Dictionary<string, object>
        {
            { "PasswordPolicyEnabled", false }, { "PasswordPolicyDefaultPasswordAllowed", true }, { "PasswordPolicyMinLength", 8 },
            { "PasswordPolicyDigitRequired", false }, { "PasswordPolicyUpperRequired", false }, { "PasswordPolicyLowerRequired", false },
            { "PasswordPolicySpecialRequired", false }, { "PasswordPolicyExpiresInNDays", 0 }, { "PasswordPolicyMinUniqueChars", 0 },
            { "PasswordPolicyLockTimeout", 0 }, { "PasswordPolicyRetryLimit", 10 }, { "CollectClientUsageReports", true },
            { "EnableAppSpecificClientUsageKeys", false }, { "MaxConnectionWaitTimeForClientUsage", 30 }, { "FeatureVectorPolicyAllEnabled", true },
        });

        // The registration service versions served, and the one the versions probe names; tests
        // change them to choose the version the client asks for, or to refuse one.
        public List<string> Versions { get; } = new List<string> { "v1", "v2", "v3", "v4", "latest" };
        public string OnboardingVersion { get; set; } = "4";

        public List<string> FeatureVectorPolicyIds { get; } = new List<string> { "Logon", "Usage" };

        // port 0 takes a free port; with relay true only paths under RelayPrefix + farm id are served.
        public RegistrationServer(int port = 0, bool relay = false)
        {
            this.relay = relay;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(AcceptLoopAsync);
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
        public string Url => "http://127.0.0.1:" + Port + "/";
        public ICollection<string> ConnectionIds => connections.Keys;
        public int UploadedReports => uploadedReports;
        public int UploadedRecords => uploadedRecords;

        // Changes a backend user's password, as a backend administrator would.
        public void SetPassword(string user, string password) => passwords[user] = password;

        public void Dispose() => listener.Stop();

        private async Task AcceptLoopAsync()
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => ServeAsync(client));
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            using (client)
            using (var stream = new BufferedStream(client.GetStream()))
            {
                try
                {
                    var head = new StringBuilder();
                    int b;
                    while ((head.Length < 4 || head.ToString(head.Length - 4, 4) != "\r\n\r\n") && (b = stream.ReadByte()) >= 0) head.Append((char)b);
                    var lines = head.ToString().Split("\r\n");
                    var start = lines[0].Split(' ');
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var line in lines.Skip(1).Where(l => l.Contains(':')))
                        headers[line.Substring(0, line.IndexOf(':')).Trim()] = line.Substring(line.IndexOf(':') + 1).Trim();
                    if (headers.TryGetValue("Expect", out var expect) && expect.StartsWith("100"))
                        await Write(stream, "HTTP/1.1 100 Continue\r\n\r\n");
                    var body = new byte[headers.TryGetValue("Content-Length", out var length) ? int.Parse(length) : 0];
                    for (int read = 0, n; read < body.Length && (n = await stream.ReadAsync(body, read, body.Length - read)) > 0; read += n) { }
                    var response = Handle(start[0], start[1], headers, Encoding.UTF8.GetString(body));
                    var bytes = Encoding.UTF8.GetBytes(response.Body ?? "");
                    // Every answer carries Connection: close and the connection ends after one
                    // request, where an HTTP/1.1 server keeps it open by default, so a client must
                    // reconnect for each request.
                    await Write(stream, "HTTP/1.1 " + response.Status + " " + (HttpStatusCode)response.Status + "\r\nServer: "
                        + (relay ? "Apache (relay server stand-in)" : "registration server stand-in") + "\r\n"
                        + (response.Body == null ? "" : "Content-Type: " + response.ContentType + "\r\n") + response.Headers
                        + "Content-Length: " + bytes.Length + "\r\nConnection: close\r\n\r\n");
                    await stream.WriteAsync(bytes, 0, bytes.Length);
                    await stream.FlushAsync();
                }
                catch (Exception)
                {
                    // The client went away or sent no request line.
                }
            }
        }

        private static async Task Write(Stream stream, string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            await stream.WriteAsync(bytes, 0, bytes.Length);
            await stream.FlushAsync();
        }

        private sealed class Response
        {
            public int Status;
            public string Body, ContentType, Headers = "";
            public Response(int status, string body = null, string contentType = "text/plain; charset=utf-8")
            {
                Status = status; Body = body; ContentType = contentType;
            }
        }

        private Response Handle(string method, string target, IDictionary<string, string> headers, string body)
        {
            var path = Uri.UnescapeDataString(target.Split('?')[0]).TrimStart('/');
            try
            {
                if (relay)
                {
                    if (!path.StartsWith(RelayPrefix) || path.IndexOf('/', RelayPrefix.Length) < 0) return new Response(404, "No relay route for " + path);
                    path = path.Substring(path.IndexOf('/', RelayPrefix.Length) + 1);
                }
                string user = null;
                if (headers.TryGetValue("Authorization", out var authorization))
                {
                    var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Replace("Basic ", "")));
                    user = credentials.Substring(0, credentials.IndexOf(':'));
                    var password = credentials.Substring(user.Length + 1);
                    // A user not seen before is registered with the first password it sends, and
                    // later requests must match that one or the one given to SetPassword, whereas
                    // a real server checks every request against its user store.
                    if (user.Length == 0 || passwords.GetOrAdd(user, password) != password)
                        return new Response(401, "Invalid credentials") { Headers = "WWW-Authenticate: Basic realm=\"stand-in\"\r\n" };
                }
                if (path.EndsWith("sap/bc/ping")) return new Response(200, "ping ok for " + (user ?? "anonymous"));
                if (path.EndsWith("mobileservices/management/versions"))
                    return Json(200, new { services = new { onboarding = OnboardingVersion } });
                if (path.EndsWith("clientusage")) return method == "POST" ? Upload(body) : new Response(405);
                int index = path.IndexOf("odata/applications/");
                var parts = index < 0 ? new string[0] : path.Substring(index + "odata/applications/".Length).Split('/', 3);
                if (parts.Length < 3 || !Versions.Contains(parts[0])) return new Response(404, "Not found: " + path);
                bool json = target.Contains("$format=json") || headers.TryGetValue("Accept", out var accept) && accept.Contains("json") && !accept.Contains("atom");
                var authority = headers.TryGetValue("Host", out var host) ? host : "127.0.0.1:" + Port;
                var baseUrl = "http://" + authority + "/" + target.Split('?')[0].TrimStart('/');
                if (parts[2] == "$metadata") return new Response(200, Metadata(), "application/xml; charset=utf-8");
                if (parts[2] == "Connections" && method == "POST")
                {
                    var id = Guid.NewGuid().ToString();
                    var connection = new ConcurrentDictionary<string, object>();
                    connection["ApplicationConnectionId"] = id;
                    connection["UserName"] = user;
                    connection["ProxyApplicationEndpoint"] = "http://" + authority + "/" + parts[1];
                    Apply(connection, body);
                    connections[id] = connection;
                    var location = baseUrl + "('" + id + "')";
                    return Entry(201, json, location, connection, "Location: " + location + "\r\nSet-Cookie: X-SMP-APPCID=" + id + "; Path=/\r\nX-SMP-APPCID: " + id + "\r\n");
                }
                if (parts[2] == "Connections" && method == "GET")
                {
                    var entries = connections.Values.Select(c => EntryObject(baseUrl + "('" + c["ApplicationConnectionId"] + "')", c)).ToList();
                    return json ? Json(200, new { d = new { results = entries.Select(e => e.Json) } })
                        : new Response(200, new XElement(Atom + "feed", new XElement(Atom + "title", "Connections"), entries.Select(e => e.Xml)).ToString(), "application/atom+xml; type=feed; charset=utf-8");
                }
                var match = Regex.Match(parts[2], "^Connections\\('([^']*)'\\)$");
                if (!match.Success || !connections.TryGetValue(match.Groups[1].Value, out var existing)) return new Response(404, "Not found: " + path);
                switch (method)
                {
                    case "GET":
                        return Entry(200, json, baseUrl, existing, "");
                    case "DELETE":
                        connections.TryRemove(match.Groups[1].Value, out existing);
                        return new Response(204);
                    case "PUT":
                    case "MERGE":
                    case "PATCH":
                        Apply(existing, body);
                        return new Response(204);
                    default:
                        return new Response(405);
                }
            }
            catch (Exception e)
            {
                return new Response(400, "Bad request: " + e.Message);
            }
        }

        // Sets the properties that a create or update sends (an Atom entry or a JSON object);
        // only the device properties may be written.
        private static void Apply(IDictionary<string, object> connection, string body)
        {
            var values = new Dictionary<string, string>();
            if (body.TrimStart().StartsWith("<"))
            {
                foreach (var element in XDocument.Parse(body).Descendants(M + "properties").Elements())
                    values[element.Name.LocalName] = (string)element.Attribute(M + "null") == "true" ? null : element.Value;
            }
            else if (body.Trim().Length > 0)
            {
                var root = JsonDocument.Parse(body).RootElement;
                if (root.TryGetProperty("d", out var d)) root = d;
                foreach (var property in root.EnumerateObject().Where(p => p.Name != "__metadata"))
                    values[property.Name] = property.Value.ValueKind == JsonValueKind.Null ? null : property.Value.ToString();
            }
            var refused = values.Keys.FirstOrDefault(k => !DeviceProperties.Contains(k));
            if (refused != null) throw new InvalidOperationException("Property " + refused + " is unknown or read-only.");
            foreach (var value in values) connection[value.Key] = value.Value;
        }

        private Response Upload(string body)
        {
            var reports = JsonDocument.Parse(body).RootElement.EnumerateArray().ToList();
            int records = reports.Sum(r => r.GetProperty("records").GetArrayLength());
            Interlocked.Add(ref uploadedReports, reports.Count);
            Interlocked.Add(ref uploadedRecords, records);
            return Json(201, new { reports = reports.Count, records });
        }

        private static Response Json(int status, object value) =>
            new Response(status, JsonSerializer.Serialize(value), "application/json; charset=utf-8");

        private Response Entry(int status, bool json, string uri, IDictionary<string, object> connection, string headers)
        {
            var entry = EntryObject(uri, connection);
            return json ? new Response(status, JsonSerializer.Serialize(new { d = entry.Json }), "application/json; charset=utf-8") { Headers = headers }
                : new Response(status, "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + entry.Xml, "application/atom+xml; type=entry; charset=utf-8") { Headers = headers };
        }

        // One connection as an Atom entry and as a JSON object, with its feature vector policies inline.
        private (XElement Xml, Dictionary<string, object> Json) EntryObject(string uri, IDictionary<string, object> connection)
        {
            var values = PropertyTypes().ToDictionary(p => p.Key, p => connection.TryGetValue(p.Key, out var v) ? v : ApplicationSettings.TryGetValue(p.Key, out v) ? v : null);
            var policies = FeatureVectorPolicyIds.Select(id => new Dictionary<string, object> { { "Id", id }, { "Name", id } }).ToList();
            var json = new Dictionary<string, object>(values) { { "__metadata", new { uri, type = "applications.Connection" } }, { "FeatureVectorPolicy", new { results = policies } } };
            var xml = AtomEntry(uri, "applications.Connection", values,
                new XElement(Atom + "link", new XAttribute("rel", "http://schemas.microsoft.com/ado/2007/08/dataservices/related/FeatureVectorPolicy"),
                    new XAttribute("href", uri + "/FeatureVectorPolicy"), new XAttribute("type", "application/atom+xml;type=feed"),
                    new XElement(M + "inline", new XElement(Atom + "feed", policies.Select(p => AtomEntry(uri + "/FeatureVectorPolicy('" + p["Id"] + "')", "applications.FeatureVectorPolicy", p, null))))));
            return (xml, json);
        }

        private static XElement AtomEntry(string uri, string type, IDictionary<string, object> values, XElement link) =>
            new XElement(Atom + "entry", new XAttribute(XNamespace.Xmlns + "d", D), new XAttribute(XNamespace.Xmlns + "m", M),
                new XElement(Atom + "id", uri), new XElement(Atom + "title", new XAttribute("type", "text")),
                new XElement(Atom + "updated", DateTime.UtcNow.ToString("yyyy-MM-dd\\THH:mm:ss\\Z")),
                new XElement(Atom + "author", new XElement(Atom + "name")),
                new XElement(Atom + "link", new XAttribute("rel", "edit"), new XAttribute("href", uri)), link,
                new XElement(Atom + "category", new XAttribute("term", type), new XAttribute("scheme", "http://schemas.microsoft.com/ado/2007/08/dataservices/scheme")),
                new XElement(Atom + "content", new XAttribute("type", "application/xml"), new XElement(M + "properties",
                    values.Select(v => new XElement(D + v.Key,
                        v.Value is bool ? new XAttribute(M + "type", "Edm.Boolean") : v.Value is int ? new XAttribute(M + "type", "Edm.Int32") : null,
                        v.Value ?? new XAttribute(M + "null", "true"))))));

        // Name and EDM type of each Connection property: the connection's own, then the shared settings.
        private IEnumerable<KeyValuePair<string, string>> PropertyTypes() =>
            new[] { "ApplicationConnectionId", "UserName", "ProxyApplicationEndpoint" }.Concat(DeviceProperties)
                .Select(p => new KeyValuePair<string, string>(p, "Edm.String"))
                .Concat(ApplicationSettings.OrderBy(s => s.Key).Select(s => new KeyValuePair<string, string>(s.Key, s.Value is bool ? "Edm.Boolean" : s.Value is int ? "Edm.Int32" : "Edm.String")));

        private string Metadata()
        {
            var properties = string.Concat(PropertyTypes().Select(p => "<Property Name=\"" + p.Key + "\" Type=\"" + p.Value + "\""
                + (p.Key == "ApplicationConnectionId" ? " Nullable=\"false\"" : "") + " sup:ReadOnly=\"" + (!DeviceProperties.Contains(p.Key)).ToString().ToLower() + "\"/>"));
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><edmx:Edmx Version=\"1.0\" xmlns:edmx=\"http://schemas.microsoft.com/ado/2007/06/edmx\" xmlns:sup=\"http://schemas.vendor.example/mobile/odata\">"
                + "<edmx:DataServices m:DataServiceVersion=\"2.0\" xmlns:m=\"" + M.NamespaceName + "\"><Schema Namespace=\"applications\" xmlns=\"http://schemas.microsoft.com/ado/2008/09/edm\">"
                + "<EntityType Name=\"Connection\">" + properties
                + "<NavigationProperty Name=\"FeatureVectorPolicy\" Relationship=\"applications.ConnectionFeatureVectorPolicy\" FromRole=\"Connection\" ToRole=\"FeatureVectorPolicy\"/></EntityType>"
                + "<EntityType Name=\"FeatureVectorPolicy\"><Property Name=\"Id\" Type=\"Edm.String\" Nullable=\"false\"/><Property Name=\"Name\" Type=\"Edm.String\"/></EntityType>"
                + "<Association Name=\"ConnectionFeatureVectorPolicy\"><End Type=\"applications.Connection\" Multiplicity=\"1\" Role=\"Connection\"/>"
                + "<End Type=\"applications.FeatureVectorPolicy\" Multiplicity=\"*\" Role=\"FeatureVectorPolicy\"/></Association>"
                + "<EntityContainer Name=\"Container\" m:IsDefaultEntityContainer=\"true\"><EntitySet Name=\"Connections\" EntityType=\"applications.Connection\"/>"
                + "<EntitySet Name=\"FeatureVectorPolicies\" EntityType=\"applications.FeatureVectorPolicy\"/></EntityContainer></Schema></edmx:DataServices></edmx:Edmx>";
        }
    }
}
