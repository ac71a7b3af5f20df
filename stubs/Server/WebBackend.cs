// Stands in for the web backend under {ZensatraBaseUrl}/api, the object store behind its signed URLs, and the sign-in provider's key set.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Zensatra.StandInServer
{
    public sealed class WebBackend : IDisposable
    {
        readonly Options o;
        readonly WebApplication app;
        readonly RSA signKey = RSA.Create(2048);
        readonly string kid;
        readonly byte[] urlSecret = RandomNumberGenerator.GetBytes(32);
        readonly ConcurrentDictionary<string, string> contentTypes = new ConcurrentDictionary<string, string>();
        readonly string objects;

        public string Issuer => $"https://127.0.0.1:{(o.Https > 0 ? o.Https : o.Http)}/";

        public WebBackend(Options options)
        {
            o = options;
            objects = Path.GetFullPath(Path.Combine(o.Files, "objects"));
            // The signing key is kept in the files folder, so a restarted server accepts the tokens it issued.
            string keyFile = Path.Combine(o.Files, "signing-key.pem");
            if (File.Exists(keyFile)) signKey.ImportFromPem(File.ReadAllText(keyFile));
            else File.WriteAllText(keyFile, signKey.ExportRSAPrivateKeyPem());
            kid = Convert.ToHexString(SHA256.HashData(signKey.ExportRSAPublicKey()), 0, 8);
            var b = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = Array.Empty<string>() });
            b.Logging.SetMinimumLevel(LogLevel.Warning);
            b.WebHost.ConfigureKestrel(k =>
            {
                k.Listen(IPAddress.Loopback, o.Http);
                if (o.Https > 0) k.Listen(IPAddress.Loopback, o.Https, l => l.UseHttps(MakeCertificate()));
            });
            app = b.Build();
            app.MapGet("/.well-known/jwks.json", c => Json(c, 200, Jwks()));
            // A token is issued for any name and email passed in the query, with no password or
            // other check, and email_verified is always true. A real sign-in provider
            // authenticates the user before it issues a token.
            app.MapGet("/sign-in", c => Json(c, 200, new JsonObject { ["id_token"] = IssueToken(c.Request.Query["name"], c.Request.Query["email"]) }));
            app.MapPost("/api/get-room", c => Handle(c, false, GetRoom));
            app.MapPost("/api/graphql", c => Handle(c, true, GraphQL));
            app.MapPost("/api/start-session", c => Handle(c, true, StartSession));
            app.MapPost("/api/upload-file", c => Handle(c, false, UploadFile));
            app.MapMethods("/files/{**path}", new[] { "GET", "PUT" }, Store);
            app.MapGet("/scenes/{name}", SceneBundle);
            app.StartAsync().GetAwaiter().GetResult();
        }

        public System.Threading.CancellationToken Stopping => app.Lifetime.ApplicationStopping;

        public void Dispose() => app.StopAsync().GetAwaiter().GetResult();

        // Scenes are art that is not written: a space's scene bundle is a blank placeholder (its
        // name), and NAME.hash.txt is the SHA-256 (lowercase hex) that the client checks it by.
        static async Task SceneBundle(HttpContext c)
        {
            string name = (string)c.Request.RouteValues["name"];
            bool hash = name.EndsWith(".hash.txt");
            byte[] bundle = System.Text.Encoding.UTF8.GetBytes("blank scene bundle " + (hash ? name[..^9] : name));
            if (hash) await c.Response.WriteAsync(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bundle)).ToLowerInvariant());
            else await c.Response.Body.WriteAsync(bundle);
        }

        static async Task Json(HttpContext c, int status, JsonNode body)
        {
            c.Response.StatusCode = status;
            c.Response.ContentType = "application/json";
            await c.Response.WriteAsync(body.ToJsonString());
        }

        async Task Handle(HttpContext c, bool authenticated, Func<JsonNode, (int, JsonNode)> handler)
        {
            if (authenticated && VerifyToken(c.Request.Headers.Authorization.ToString().Replace("Bearer ", "")) == null)
            {
                await Json(c, 401, new JsonObject { ["error"] = "invalid or missing bearer token" });
                return;
            }
            JsonNode body;
            string text = await new StreamReader(c.Request.Body).ReadToEndAsync();
            try { body = JsonNode.Parse(text); }
            catch (Exception) { body = null; }
            if (body == null) { await Json(c, 400, new JsonObject { ["error"] = "request body is not JSON" }); return; }
            var (status, reply) = handler(body);
            await Json(c, status, reply);
        }

        static string Str(JsonNode n, string name) => n?[name] is JsonValue v && v.TryGetValue(out string s) ? s : null;

        (int, JsonNode) GetRoom(JsonNode req)
        {
            if (req["versionQuery"]?.GetValue<bool>() != true)
                return (400, new JsonObject { ["error"] = "only the version query is served" });
            var r = new JsonObject();
            if (o.MinVersion != null) r["minimumSupportedClientVersion"] = o.MinVersion;
            return (200, r);
        }

        Space FindSpace(string key) => o.Spaces.FirstOrDefault(s => s.Key == key);

        (int, JsonNode) GraphQL(JsonNode req)
        {
            string query = Str(req, "query") ?? "";
            var vars = req["variables"];
            JsonNode Error(string m) => new JsonObject { ["data"] = null, ["errors"] = new JsonArray(new JsonObject { ["message"] = m }) };
            if (query.Contains("speechGraphicsLicenseString"))
                return (200, Error("No licence is issued by this server"));
            if (query.Contains("spaceByServerKey"))
            {
                var s = FindSpace(Str(vars, "serverKey"));
                JsonNode room = s == null ? null : new JsonObject
                {
                    ["name"] = s.Name, ["ip"] = "127.0.0.1", ["port"] = s.Port, ["sceneName"] = s.SceneName, ["sceneUrl"] = s.SceneUrl,
                    ["serverKey"] = s.Key, ["thumbnailUrl"] = null, ["team"] = new JsonObject { ["teamId"] = "local" }
                };
                return (200, new JsonObject { ["data"] = new JsonObject { ["spaceByServerKey"] = room } });
            }
            if (query.Contains("putLogEntry"))
            {
                // The log dump's batch: its entries' text, UTF-8 in Base64; stored under DIR/logs.
                string log;
                try { log = Encoding.UTF8.GetString(Convert.FromBase64String(Str(vars, "log") ?? "")); }
                catch (FormatException) { return (200, Error("log is not Base64")); }
                string file = Path.Combine(Directory.CreateDirectory(Path.Combine(o.Files, "logs")).FullName, $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fffffff}.log");
                File.WriteAllText(file, log);
                Console.WriteLine($"Server: log batch of {log.Split("[LOGENTRY]").Length - 1} entries stored in {file}");
                return (200, new JsonObject { ["data"] = new JsonObject { ["putLogEntry"] = true } });
            }
            if (query.Contains("firebaseInfo"))
            {
                Console.WriteLine($"Server: analytics event {Str(vars, "eventName")} from {Str(vars, "userId")}, duration {vars?["duration"]}");
                return (200, new JsonObject { ["data"] = new JsonObject { ["firebaseInfo"] = null } });
            }
            if (query.Contains("createTeamFileDeferred"))
            {
                // A team file belongs to a team: without one the backend refuses, as the real one does.
                if (string.IsNullOrEmpty(Str(vars, "teamId"))) return (200, Error("Team not found"));
                var p = vars?["creationParams"];
                string name = Str(p, "name") ?? "file";
                if (p?["generateFilePostfix"]?.GetValue<bool>() == true)
                    name = Path.GetFileNameWithoutExtension(name) + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + Path.GetExtension(name);
                string permission = Str(p, "permission") ?? "private";
                return (200, new JsonObject { ["data"] = new JsonObject { ["createTeamFileDeferred"] = new JsonObject
                {
                    ["uploadURL"] = SignUrl("put", $"teams/{Str(vars, "teamId")}/{name}", 3600), ["fileName"] = name,
                    ["statusItemId"] = Guid.NewGuid().ToString(), ["tagsStr"] = "permission=" + permission
                } } });
            }
            return (200, Error("Query not served by this server"));
        }

        (int, JsonNode) StartSession(JsonNode req)
        {
            var s = FindSpace(Str(req, "serverKey"));
            if (s == null)
                return (400, new JsonObject { ["errorCode"] = "5", ["errorDescription"] = "No space with this server key", ["errorDetails"] = Str(req, "serverKey") });
            return (200, new JsonObject
            {
                ["sessionServicesPort"] = s.Port, ["sessionId"] = s.Session.SessionId, ["sessionServicesUrl"] = "127.0.0.1",
                // The tunnel's signalling token: here the session server's endpoint, which the RTC pipe page stand-in connects to.
                ["webrtcSignalingToken"] = $"127.0.0.1:{s.Port}"
            });
        }

        (int, JsonNode) UploadFile(JsonNode req)
        {
            // AWSManager sends sessionStatePath/urlType; Dailyshare sends prefix/signedUrlForFile/signedUrlType/ttl.
            string path = Str(req, "sessionStatePath") ?? (Str(req, "prefix") + "/" + Str(req, "signedUrlForFile"));
            string type = Str(req, "urlType") ?? Str(req, "signedUrlType") ?? "putObject";
            int ttl = req["ttl"] is JsonValue t && t.TryGetValue(out int tv) && tv > 0 ? tv : 3600;
            if (type != "getObject" && type != "putObject")
                return (400, new JsonObject { ["error"] = "urlType must be getObject or putObject" });
            string file = ObjectPath(path);
            if (file == null) return (400, new JsonObject { ["error"] = "bad object path" });
            return (200, new JsonObject { ["fileUrl"] = SignUrl(type == "getObject" ? "get" : "put", path.TrimStart('/'), ttl) });
        }

        string ObjectPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string full = Path.GetFullPath(Path.Combine(objects, path.TrimStart('/')));
            return full.StartsWith(objects + Path.DirectorySeparatorChar) ? full : null;
        }

        string Signature(string op, string path, long exp) =>
            Convert.ToHexString(HMACSHA256.HashData(urlSecret, Encoding.UTF8.GetBytes(op + "\n" + path + "\n" + exp)));

        string SignUrl(string op, string path, int ttl)
        {
            long exp = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + ttl;
            string escaped = string.Join("/", path.Split('/').Select(Uri.EscapeDataString));
            return $"http://127.0.0.1:{o.Http}/files/{escaped}?op={op}&exp={exp}&sig={Signature(op, path, exp)}";
        }

        async Task Store(HttpContext c)
        {
            string path = (string)c.Request.RouteValues["path"] ?? "";
            string op = c.Request.Method == "PUT" ? "put" : "get";
            long.TryParse(c.Request.Query["exp"], out long exp);
            string file = ObjectPath(path);
            bool signed = c.Request.Query["op"] == op && CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(Signature(op, path, exp)), Encoding.ASCII.GetBytes(c.Request.Query["sig"].ToString()));
            if (file == null || !signed || exp < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            {
                c.Response.StatusCode = 403;
                return;
            }
            if (op == "put")
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                using (var f = File.Create(file)) await c.Request.Body.CopyToAsync(f);
                contentTypes[file] = c.Request.ContentType ?? "application/octet-stream";
                c.Response.StatusCode = 200;
            }
            else if (!File.Exists(file))
                c.Response.StatusCode = 404;
            else
            {
                c.Response.ContentType = contentTypes.TryGetValue(file, out var ct) ? ct : "application/octet-stream";
                await c.Response.SendFileAsync(file);
            }
        }

        static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        static byte[] FromB64Url(string s) => Convert.FromBase64String(s.Replace('-', '+').Replace('_', '/').PadRight((s.Length + 3) / 4 * 4, '='));

        JsonNode Jwks()
        {
            var p = signKey.ExportParameters(false);
            return new JsonObject { ["keys"] = new JsonArray(new JsonObject
            {
                ["kty"] = "RSA", ["alg"] = "RS256", ["use"] = "sig", ["kid"] = kid, ["n"] = B64Url(p.Modulus), ["e"] = B64Url(p.Exponent)
            }) };
        }

        public string IssueToken(string name, string email)
        {
            name = string.IsNullOrEmpty(name) ? "guest" : name;
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var header = new JsonObject { ["alg"] = "RS256", ["typ"] = "JWT", ["kid"] = kid };
            var payload = new JsonObject
            {
                ["iss"] = Issuer, ["aud"] = o.Audience, ["sub"] = "local|" + name, ["name"] = name, ["nickname"] = name,
                ["email"] = string.IsNullOrEmpty(email) ? name + "@localhost" : email, ["email_verified"] = true, ["iat"] = now, ["exp"] = now + 8 * 3600
            };
            string signed = B64Url(Encoding.UTF8.GetBytes(header.ToJsonString())) + "." + B64Url(Encoding.UTF8.GetBytes(payload.ToJsonString()));
            return signed + "." + B64Url(signKey.SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        public JsonNode VerifyToken(string token)
        {
            try
            {
                var f = token.Split('.');
                if (f.Length != 3 || !signKey.VerifyData(Encoding.ASCII.GetBytes(f[0] + "." + f[1]), FromB64Url(f[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    return null;
                var p = JsonNode.Parse(FromB64Url(f[1]));
                bool valid = Str(p, "iss") == Issuer && Str(p, "aud") == o.Audience && p["exp"].GetValue<long>() >= DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                return valid ? p : null;
            }
            catch (Exception) { return null; }
        }

        X509Certificate2 MakeCertificate()
        {
            using var key = RSA.Create(2048);
            var req = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var san = new SubjectAlternativeNameBuilder();
            san.AddIpAddress(IPAddress.Loopback);
            san.AddDnsName("localhost");
            req.CertificateExtensions.Add(san.Build());
            req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            File.WriteAllText(Path.Combine(o.Files, "server-cert.pem"), cert.ExportCertificatePem());
            return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
        }
    }
}
