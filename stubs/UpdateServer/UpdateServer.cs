/*
 * Stand-in for the update web API, which cannot be had here. It answers the updater's POSTs to
 * webinterface/api/update and webinterface/api/changelogs and GETs of files/{file}, all from a
 * catalogue of releases (catalogue.json) and the release files beside it in one folder.
 * Start: mono UpdateServer.exe <prefix> [catalogue folder], e.g. http://127.0.0.1:8765/
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using EmbeddedResources;
using Newtonsoft.Json;

namespace Stubs
{
    public class UpdateServer
    {
        private const string VersionMark = "_NG_Version_String_";

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _prefix;
        private readonly string _folder;

        public UpdateServer(string prefix, string folder)
        {
            _prefix = prefix;
            _folder = folder;
            _listener.Prefixes.Add(prefix);
        }

        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: UpdateServer.exe <prefix> [catalogue folder]");
                return 1;
            }

            var folder = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalogue");
            new UpdateServer(args[0], folder).Start();
            Console.WriteLine("Update API stand-in listening on " + args[0] + ", catalogue " + folder);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    // Stop closed the listener.
                    return;
                }

                try
                {
                    var answer = Answer(context.Request);
                    if (answer == null)
                        context.Response.StatusCode = 404;
                    else
                        context.Response.OutputStream.Write(answer, 0, answer.Length);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    context.Response.StatusCode = 500;
                }
                finally
                {
                    context.Response.Close();
                }
            }
        }

        private byte[] Answer(HttpListenerRequest request)
        {
            var path = Uri.UnescapeDataString(request.Url.AbsolutePath.Substring(new Uri(_prefix).AbsolutePath.Length)).TrimStart('/');

            if (path.StartsWith("files/"))
            {
                var file = Path.Combine(_folder, path.Substring("files/".Length));
                return File.Exists(file) ? File.ReadAllBytes(file) : null;
            }

            var releases = JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(File.ReadAllText(Path.Combine(_folder, "catalogue.json")));
            string text = null;
            if (path == "webinterface/api/update")
                text = Update(releases, HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd()));
            else if (path == "webinterface/api/changelogs")
                text = JsonConvert.SerializeObject(releases.GroupBy(r => r["branch"]).Select(branch => Changelog(Newest(branch))));
            return text == null ? null : Encoding.UTF8.GetBytes(text);
        }

        /// <summary>
        /// A version with the mark asks whether a newer release exists; one without it asks for the
        /// download address of the newest release.
        /// </summary>
        private string Update(IEnumerable<Dictionary<string, string>> releases, NameValueCollection form)
        {
            var version = form["version"];
            var release = Newest(releases.Where(r => r["branch"] == form["updatecode"] && int.Parse(r["channel"]) <= int.Parse(form["channel"])));

            if (version.Contains(VersionMark))
                return release != null && new Version(release["version"]) > new Version(version.Replace(VersionMark, "")) ? "true" : "false";
            return release == null ? null : _prefix + "files/" + release["file"];
        }

        private static Dictionary<string, string> Newest(IEnumerable<Dictionary<string, string>> releases)
        {
            return releases.OrderByDescending(r => new Version(r["version"])).FirstOrDefault();
        }

        /// <summary>
        /// One entry as ChangelogInfo reads it, named through the same StringTable ids.
        /// </summary>
        private static Dictionary<string, string> Changelog(Dictionary<string, string> release)
        {
            var changes = new Dictionary<string, string>();
            Copy(release, "newFeatures", changes, StringTable.GetString(712));
            Copy(release, "changes", changes, StringTable.GetString(733));
            Copy(release, "bugfixes", changes, StringTable.GetString(754));
            Copy(release, "removedFeatures", changes, StringTable.GetString(771));

            var entry = new Dictionary<string, string>
            {
                { "branch", release["branch"] },
                { StringTable.GetString(659), release["version"] },
                { StringTable.GetString(674), release["channel"] },
                { StringTable.GetString(693), JsonConvert.SerializeObject(changes) }
            };
            foreach (var name in new[] { "serverVersion", "clientVersion", "addition_message" })
                Copy(release, name, entry, name);
            return entry;
        }

        private static void Copy(Dictionary<string, string> from, string name, Dictionary<string, string> to, string toName)
        {
            if (from.ContainsKey(name))
                to[toName] = from[name];
        }
    }
}
