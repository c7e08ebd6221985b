/*
 * Integration tests drive a running storage server over HTTP. The Host fixture finds the
 * repository root, seeds a temporary folder, starts fastcgi-mono-server4 and nginx with TMPDIR
 * pointing there, and polls the enabled endpoint until it answers 200. Through IClassFixture,
 * xUnit builds one Host for the whole class, so every test shares the same server and folder. Most
 * tests therefore use their own sco value to keep their catalog results apart. The send helper
 * issues each request and wraps the reply in an Answer, whose text and json are parsed only when
 * read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace hyper.tests
{
    /// <summary>
    /// Starts the storage handler as run.sh does: src/ in fastcgi-mono-server4
    /// behind nginx, with TMPDIR set to a fresh folder. Stops both at the end.
    /// </summary>
    public class Host : IDisposable
    {
        public const string urlBase = "http://127.0.0.1:8080/hyper/server/storage/";
        public readonly string root;
        /// <summary>
        /// The Guid in "N" format gives each run its own folder, so leftovers from an earlier run
        /// cannot leak into the folder checks.
        /// </summary>
        public readonly string tempFolder = Path.Combine(Path.GetTempPath(), "hyper_storage_tests_" + Guid.NewGuid().ToString("N"));
        readonly Process fastCgi;
        readonly Process nginx;

        public Host()
        {
            // Walks up from the build output until a folder holds run.sh. TrimEnd is needed
            // because BaseDirectory ends with a separator, and GetDirectoryName would otherwise
            // return the same folder again.
            root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "run.sh")))
            {
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            }
            Directory.CreateDirectory(tempFolder);
            // Two files sit beside, not inside, hyper_storage. The ..%2Foutside cases in
            // errorsAnswerTheirCode expect read, delete and update to refuse to reach them.
            File.WriteAllText(Path.Combine(tempFolder, "outside.json"), "{\"content_type\": \"text/plain\"}");
            File.WriteAllText(Path.Combine(tempFolder, "outside.hyperfile"), "not a blob");
            // Each process gets TMPDIR set by start, so server data lands under tempFolder, where
            // later tests look for hyper_storage.
            fastCgi = start("fastcgi-mono-server4", "/applications=/:" + Path.Combine(root, "src") + " /socket=tcp:127.0.0.1:9000");
            nginx = start("nginx", "-p " + root + " -c nginx.conf");
            // Polls up to 120 times at 500 ms, about a minute. Connection errors while the servers
            // boot are swallowed.
            for (int i = 0; i != 120; i++)
            {
                try
                {
                    if (StorageTests.send("GET", "enabled").status == 200) return;
                }
                catch (Exception)
                {
                }
                Thread.Sleep(500);
            }
            // A constructor that throws yields no fixture to dispose, so the processes and folder
            // are cleaned up here before failing.
            Dispose();
            throw new Exception("The host did not answer");
        }

        Process start(string fileName, string arguments)
        {
            // EnvironmentVariables can only be set when UseShellExecute is false.
            var info = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false };
            info.EnvironmentVariables["TMPDIR"] = tempFolder;
            return Process.Start(info);
        }

        public void Dispose()
        {
            // One kill call signals both processes. Waiting for each exit before deleting keeps a
            // live server from writing into a folder being removed.
            Process.Start("kill", nginx.Id + " " + fastCgi.Id).WaitForExit();
            nginx.WaitForExit();
            fastCgi.WaitForExit();
            Directory.Delete(tempFolder, true);
        }
    }

    public class StorageTests : IClassFixture<Host>
    {
        readonly Host host;

        public StorageTests(Host host)
        {
            this.host = host;
        }

        /// <summary>
        /// Non-2xx replies are kept, not thrown, so tests can assert on status and error body
        /// together.
        /// </summary>
        public class Answer
        {
            public int status;
            public string contentType;
            public byte[] body;
            public string text { get { return Encoding.UTF8.GetString(body); } }
            /// <summary>
            /// Each access parses anew. JavaScriptSerializer returns JSON true as a boxed bool and
            /// arrays as ArrayList, as the tests rely on.
            /// </summary>
            public Dictionary<string, object> json { get { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text); } }
        }

        /// <summary>
        /// Routes starting with http are used as-is, so the read, delete and update URLs returned
        /// by add can be passed straight back. Everything else is relative to urlBase.
        /// </summary>
        public static Answer send(string method, string route, byte[] body = null, string contentType = "text/plain")
        {
            using (var client = new HttpClient())
            {
                var request = new HttpRequestMessage(new HttpMethod(method), route.StartsWith("http") ? route : Host.urlBase + route);
                if (body != null)
                {
                    request.Content = new ByteArrayContent(body);
                    // TryAddWithoutValidation lets any content type string through unchanged.
                    request.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
                }
                // Blocks on Result, so each call finishes before the next assertion runs.
                HttpResponseMessage response = client.SendAsync(request).Result;
                return new Answer
                {
                    status = (int)response.StatusCode,
                    contentType = response.Content.Headers.ContentType == null ? null : response.Content.Headers.ContentType.MediaType,
                    body = response.Content.ReadAsByteArrayAsync().Result
                };
            }
        }

        static Dictionary<string, object> add(string query, string body = "blob", string contentType = "text/plain")
        {
            // The fixed attempt value is the one whose folder name the update and attempt tests
            // hard-code. meta=first is what the update test later expects to survive.
            return send("POST", "add?attempt=1700000000000&meta=first&" + query, Encoding.UTF8.GetBytes(body), contentType).json;
        }

        static Dictionary<string, object> catalog(string query)
        {
            // Returns the catalog object, keyed by blob id.
            return (Dictionary<string, object>)send("GET", "catalog?attempt=1700000000000&" + query).json["catalog"];
        }

        [Fact]
        public void enabledAnswersStorageTrue()
        {
            Assert.Equal(true, send("GET", "enabled").json["storage"]);
        }

        [Fact]
        public void statusPageListsTheEndpoints()
        {
            // An empty route requests urlBase itself, the status page.
            string page = send("GET", "").text;
            foreach (string endpoint in new[] { "add", "update", "catalog", "read", "delete" })
            {
                Assert.Contains("<a href=\"/hyper/server/storage/" + endpoint + "\">", page);
            }
        }

        [Fact]
        public void readmeGivesTheEmbeddedText()
        {
            Answer answer = send("GET", "readme.txt");
            Assert.Equal("text/plain", answer.contentType);
            // Compared against src/readme.txt on disk, so the served text must match it exactly.
            Assert.Equal(File.ReadAllText(Path.Combine(host.root, "src", "readme.txt")), answer.text);
        }

        [Fact]
        public void addGivesEachBlobItsOwnIdAndUrls()
        {
            var first = add("sco=add1&subSco=s1&tag=t&group=g1");
            var second = send("POST", "add?attempt=1700000000000&sco=add2&subSco=s2&tag=t&group=g2", Encoding.UTF8.GetBytes("other"), "application/json").json;
            Assert.NotEqual(first["id"], second["id"]);
            foreach (var blob in new[] { first, second })
            {
                // Strips the braces, parses, and rebuilds with the default Guid format. This
                // checks the id is a braced lowercase hyphenated Guid.
                string guid = ((string)blob["id"]).Trim('{', '}');
                Assert.Equal("{" + Guid.Parse(guid) + "}", blob["id"]);
                foreach (string endpoint in new[] { "read", "delete", "update" })
                {
                    Assert.StartsWith(Host.urlBase + endpoint + "?id=", (string)blob[endpoint]);
                    Assert.Contains(guid, (string)blob[endpoint]);
                }
            }
        }

        [Fact]
        public void readGivesBackTheBytesAndContentType()
        {
            // All 256 byte values, including ones that are not valid UTF-8, must round-trip
            // unchanged.
            byte[] binary = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
            var text = add("sco=read&tag=t", "some text");
            var image = send("POST", "add?attempt=1700000000000&meta=&sco=read&tag=t", binary, "image/png").json;
            Answer readText = send("GET", (string)text["read"]);
            Answer readImage = send("GET", (string)image["read"]);
            Assert.Equal("some text", readText.text);
            Assert.Equal("text/plain", readText.contentType);
            Assert.Equal(binary, readImage.body);
            Assert.Equal("image/png", readImage.contentType);
        }

        [Fact]
        public void catalogFiltersByAttemptScoSubScoAndGroup()
        {
            var first = add("sco=catalog&subSco=s1&tag=t&group=g1");
            var second = add("sco=catalog&subSco=s2&tag=t&group=g2");
            // Key order is not relied on, so both sides are sorted. The filtered queries each
            // expect a single id.
            Assert.Equal(new[] { first["id"], second["id"] }.OrderBy(id => id), catalog("sco=catalog").Keys.OrderBy(id => id));
            Assert.Equal(new[] { first["id"] }, catalog("sco=catalog&subSco=s1").Keys);
            Assert.Equal(new[] { second["id"] }, catalog("sco=catalog&group=g2").Keys);
        }

        [Fact]
        public void updateReplacesTheBlobAndKeepsIdAndMeta()
        {
            var blob = add("sco=update&tag=notes&group=lvl1/x", "alpha bytes");
            // The update URL already carries ?id=..., so the new tag is appended with &. No meta
            // is sent, and the old meta must remain.
            var updated = send("POST", blob["update"] + "&tag=notes2", Encoding.UTF8.GetBytes("alpha v2"), "text/html").json;
            Assert.Equal(blob["id"], updated["id"]);
            Assert.Equal("notes2", updated["tag"]);
            Answer read = send("GET", (string)blob["read"]);
            Assert.Equal("alpha v2", read.text);
            Assert.Equal("text/html", read.contentType);
            var entry = (Dictionary<string, object>)catalog("sco=update").Values.Single();
            Assert.Equal("notes2", entry["tag"]);
            Assert.Equal("first", entry["meta"]);
            // Group lvl1/x is expected on disk as lvl1#x, under hyper_storage, then the attempt
            // folder, then the sco.
            string folder = Path.Combine(host.tempFolder, "hyper_storage", "2023-11-14T22-13-20.0000000Z", "update", "lvl1#x");
            // Exactly one blob file and one json file means the update replaced the pair rather
            // than adding another.
            Assert.Equal(new[] { ".hyperfile", ".json" }, Directory.GetFiles(folder).Select(Path.GetExtension).OrderBy(e => e));
        }

        [Fact]
        public void deleteRemovesTheBlobOnce()
        {
            var blob = add("sco=delete&tag=t");
            Assert.True(send("GET", (string)blob["delete"]).json.ContainsKey("id"));
            Answer read = send("GET", (string)blob["read"]);
            Assert.Equal(404, read.status);
            Assert.Equal("read_error", read.json["error"]);
            // A second delete of the same id must report delete_error.
            Assert.Equal("delete_error", send("GET", (string)blob["delete"]).json["error"]);
        }

        [Theory]
        [InlineData("GET", "nothing", "not-found", 404)]
        [InlineData("POST", "add?attempt=1&sco=errors&meta=m", "missing_tag", 200)]
        [InlineData("POST", "add?attempt=1&sco=&tag=t&meta=m", "missing_scoId", 200)]
        [InlineData("POST", "update?attempt=1&tag=t", "missing_blobid", 200)]
        [InlineData("POST", "update?attempt=1&tag=t&id=nothing", "unknown_blobid", 200)]
        [InlineData("GET", "read", "missing_blobid", 200)]
        [InlineData("GET", "read?id=..%2Foutside", "read_error", 404)]
        [InlineData("GET", "delete?id=..%2Foutside", "delete_error", 200)]
        [InlineData("POST", "update?attempt=1&tag=t&id=..%2Foutside", "unknown_blobid", 200)]
        public void errorsAnswerTheirCode(string method, string route, string error, int status)
        {
            // POST cases send a one-byte body so the request has content. GET sends none. Only the
            // unknown route and read_error answer 404; other errors come with status 200.
            Answer answer = send(method, route, method == "POST" ? new byte[] { 1 } : null);
            Assert.Equal(status, answer.status);
            Assert.Equal(error, answer.json["error"]);
        }

        [Fact]
        public void tagAndGroupAreWarnedAndCut()
        {
            // A 45-character group is expected cut to 39 characters plus a trailing slash, 40 in
            // all.
            string group = new string('g', 45);
            var blob = add("sco=warnings&tag=bad!tag-over-twenty-characters&group=" + group);
            // The 30-character tag keeps its first 20 characters, the ! included, even though it
            // is warned about.
            Assert.Equal("bad!tag-over-twenty-", blob["tag"]);
            Assert.Equal(group.Substring(0, 39) + "/", blob["group"]);
            var warnings = ((ArrayList)blob["warnings"]).Cast<string>().ToArray();
            // Exactly three warnings, in the order illegal characters, tag length, group length.
            Assert.Equal(3, warnings.Length);
            Assert.Contains("illegal characters", warnings[0]);
            Assert.Contains("Tag was more than 20", warnings[1]);
            Assert.Contains("Group was more than 40", warnings[2]);
        }

        [Fact]
        public void attemptInMillisecondsNamesTheFolderByItsUtcDate()
        {
            add("sco=attempt&tag=t");
            // The millisecond attempt becomes a UTC timestamp folder whose colons appear as
            // hyphens.
            Assert.True(Directory.Exists(Path.Combine(host.tempFolder, "hyper_storage", "2023-11-14T22-13-20.0000000Z", "attempt")));
            // Both attempt=.. and sco=.. are expected to become folders named #, keeping the path
            // inside hyper_storage.
            send("POST", "add?attempt=..&sco=..&tag=t", new byte[] { 1 });
            Assert.True(Directory.Exists(Path.Combine(host.tempFolder, "hyper_storage", "#", "#")));
        }
    }
}
