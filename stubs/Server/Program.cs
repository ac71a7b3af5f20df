// Stands in for the client's servers: the session server (TCP + UDP) and the web backend (HTTP/HTTPS), on 127.0.0.1 only.
using System;
using System.Collections.Generic;
using System.IO;

namespace Zensatra.StandInServer
{
    /// <summary>
    /// One entry per --space option; Parse fills Port and a default SceneUrl, and the Servers
    /// constructor then gives each space its own SessionServer.
    /// </summary>
    public class Space
    {
        public string Key, Name, SceneName, SceneUrl;
        public ushort Port;
        public SessionServer Session;
    }

    public class Options
    {
        /// <summary>
        /// A port of 0 means the option was not given: Http 0 stops Parse, Https 0 only leaves the
        /// HTTPS address out of Main's start line, and Session 0 is rejected by Servers when any
        /// space is listed.
        /// </summary>
        public int Http, Https, Session, SessionLength;
        /// <summary>
        /// Files is created by the Servers constructor if it does not exist yet; Key stays empty
        /// unless --key is given.
        /// </summary>
        public string Key = "", MinVersion, Files = Path.Combine(Path.GetTempPath(), "zensatra-server"), Audience = "zensatra-local";
        public List<Space> Spaces = new List<Space>();

        // --space KEY[,NAME[,SCENENAME[,SCENEURL]]]; the n-th space's session server listens on --session + n.
        public static Options Parse(string[] args)
        {
            var o = new Options();
            // Arguments are read as option-value pairs, so a last option with no value after it is
            // skipped silently, for example "--http 8080 --space" adds no space.
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string v = args[i + 1];
                switch (args[i])
                {
                    case "--http": o.Http = int.Parse(v); break;
                    case "--https": o.Https = int.Parse(v); break;
                    case "--session": o.Session = int.Parse(v); break;
                    case "--key": o.Key = v; break;
                    case "--min-version": o.MinVersion = v; break;
                    case "--files": o.Files = v; break;
                    case "--audience": o.Audience = v; break;
                    case "--session-length": o.SessionLength = int.Parse(v); break;
                    case "--space":
                        // At most four parts, so a scene URL may itself contain commas;
                        // "lobby,Lobby" gives Name "Lobby" and no SceneName, while "lobby" alone
                        // gives Name "lobby".
                        var p = v.Split(',', 4);
                        o.Spaces.Add(new Space { Key = p[0], Name = p.Length > 1 ? p[1] : p[0], SceneName = p.Length > 2 ? p[2] : null, SceneUrl = p.Length > 3 ? p[3] : null });
                        break;
                    default: throw new ArgumentException("unknown option " + args[i]);
                }
            }
            // Checked after all pairs are read, so --http may come anywhere in the list.
            if (o.Http == 0) throw new ArgumentException("--http PORT is required");
            for (int i = 0; i < o.Spaces.Count; i++)
            {
                // Example: --session 7000 with spaces a and b gives a port 7000 and b port 7001,
                // in the order the --space options were given.
                o.Spaces[i].Port = (ushort)(o.Session + i);
                // A space without a scene URL gets the blank scene bundle this server serves.
                o.Spaces[i].SceneUrl ??= $"http://127.0.0.1:{o.Http}/scenes/{o.Spaces[i].Key}";
            }
            return o;
        }
    }

    public sealed class Servers : IDisposable
    {
        public readonly Options Options;
        public readonly WebBackend Web;

        public Servers(string[] args)
        {
            Options = Options.Parse(args);
            Directory.CreateDirectory(Options.Files);
            // Checked here rather than in Parse, so the ports Parse gave from a Session of 0 are
            // never used.
            if (Options.Spaces.Count > 0 && Options.Session == 0) throw new ArgumentException("--session PORT is required with --space");
            // Session servers are made before the web backend; Dispose stops the backend first and
            // the session servers after it.
            foreach (var s in Options.Spaces)
                s.Session = new SessionServer(s, Options.Key, Options.SessionLength);
            Web = new WebBackend(Options);
        }

        public void Dispose()
        {
            Web.Dispose();
            foreach (var s in Options.Spaces) s.Session.Dispose();
        }

        public static int Main(string[] args)
        {
            // The using declaration disposes every server when Main returns, after the stopping
            // signal.
            using var servers = new Servers(args);
            var o = servers.Options;
            Console.WriteLine($"Server: web backend on http://127.0.0.1:{o.Http}" + (o.Https > 0 ? $" and https://127.0.0.1:{o.Https}" : ""));
            foreach (var s in o.Spaces) Console.WriteLine($"Server: space '{s.Key}' ({s.Name}) session server on 127.0.0.1:{s.Port} tcp+udp");
            // The web host's console lifetime turns Ctrl+C and SIGTERM into its stopping signal.
            servers.Web.Stopping.WaitHandle.WaitOne();
            return 0;
        }
    }
}
