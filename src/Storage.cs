/*
 * Stores raw HTTP request bodies as files in a folder under the system temp path and serves them
 * back, as an ASP.NET IHttpHandler. ProcessRequest matches the request path, ignoring case,
 * against fixed routes under the application path and passes query-string values to one handler
 * per route. Each blob is two files that share a base path built from the attempt, sco and group
 * segments plus a GUID. The .hyperfile holds the body and the .json holds its metadata, and the
 * base path relative to the storage folder is the id that read, delete and update accept. JSON
 * responses are written by hand through small helpers that share a comma flag passed by reference
 * and a JsonFormat for layout. Failures go through writeError, which writes a JSON body with a
 * chosen status code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace hyper
{
    /// <summary>
    /// This endpoint exposes some methods to access the "blob" storage in
    /// Hyper.  Generally "add" and "update" are the only ways to store a blob.
    /// This is part of the "storage" service in Hyper.
    /// </summary>
    public class Storage : IHttpHandler
    {
        /// <summary>
        /// Private class used to format the JSon output to make it look pretty
        /// or not.
        /// </summary>
        class JsonFormat
        {
            /// <summary>
            /// Default indend for values unless otherwise set.
            /// </summary>
            public const int defaultIndent = 2;
            /// <summary>
            /// Linebreak at the end of tags
            /// </summary>
            public bool lineBreak = true;
            /// <summary>
            /// Have a space between a tagname and the colon separator.
            /// </summary>
            public bool colonSpace = true;
            /// <summary>
            /// The amount of space to print before the tag.
            /// </summary>
            public int indent = defaultIndent;
        }

        /// <summary>
        /// This endpoint has no reusable state, so it can be used as singleton
        /// </summary>
        public bool IsReusable
        {
            // Storage has no instance fields, so ASP.NET may reuse one instance for every request
            // without requests sharing any state.
            get { return true; }
        }

        /// <summary>
        /// Main entry point for the endpoint. The endpoint is split into
        /// sub-functions based on the "route" that is asked for.  The route
        /// "hyper/server/storage/enabled" and "hyper/server/storage/add" would be handled
        /// by "handleEnabled" and "handleAddUpdate" respectively.  If the route is
        /// unknown then an error is written back.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            // Routes are compared as whole strings, so each expected route below is built with the
            // same urlCombine calls as the request path.
            HttpRequest request = context.Request;
            // urlCombine guarantees one leading slash whether or not the path component has one,
            // e.g. "app/hyper/server/storage/add" becomes "/app/hyper/server/storage/add".
            string requestRoute = urlCombine("/", request.Url.GetComponents(UriComponents.Path, UriFormat.UriEscaped));
            // ApplicationPath is "/" at the site root, and urlCombine("/", "/") gives "/", so the
            // routes below never start with a doubled slash.
            string applicationPath = urlCombine("/", request.ApplicationPath);
            string urlBase = urlCombine(request.Url.GetComponents(UriComponents.SchemeAndServer, UriFormat.UriEscaped), urlCombine(applicationPath, "hyper/server/storage/"));

            // The match covers the whole path, so a trailing slash (".../enabled/") or any extra
            // segment falls through to the not-found branch.
            if (routeMatch(requestRoute, urlCombine(applicationPath, "hyper/server/storage/enabled")))
            {
                handleEnabled(context.Response);
            }
            else if (routeMatch(requestRoute, urlCombine(applicationPath, "hyper/server/storage/add")))
            {
                // getRequestUrl returns null for an absent parameter, and handleAddUpdate treats
                // null as "not given"; add passes no id because a new GUID is generated.
                string attempt = getRequestUrl("attempt", context.Request);
                string sco = getRequestUrl("sco", context.Request);
                string subSco = getRequestUrl("subSco", context.Request);
                string tag = getRequestUrl("tag", context.Request);
                string meta = getRequestUrl("meta", context.Request);
                string group = getRequestUrl("group", context.Request);
                handleAddUpdate(context.Response, context.Request.InputStream, context.Request.ContentType, false, null, attempt, sco, subSco, tag, meta, group, urlBase);
            }
            else if (routeMatch(requestRoute, urlCombine(applicationPath, "hyper/server/storage/update")))
            {
                // Update passes null for sco and subSco because handleAddUpdate always takes them
                // from the blob's stored metadata.
                string attempt = getRequestUrl("attempt", context.Request);
                string tag = getRequestUrl("tag", context.Request);
                string meta = getRequestUrl("meta", context.Request);
                string group = getRequestUrl("group", context.Request);
                string id = getRequestUrl("id", context.Request);
                handleAddUpdate(context.Response, context.Request.InputStream, context.Request.ContentType, true, id, attempt, null, null, tag, meta, group, urlBase);
            }
            else if (routeMatch(requestRoute, urlCombine(applicationPath, "hyper/server/storage/delete")))
            {
                // The id is the relative base path returned by add or catalog; handleDelete
                // resolves it against the storage folder.
                string id = getRequestUrl("id", context.Request);
                handleDelete(context.Response, id);
            }
            else if (routeMatch(requestRoute, urlCombine(applicationPath, "hyper/server/storage/catalog")))
            {
                // All four filters are optional; a missing one does not narrow the catalog.
                string attempt = getRequestUrl("attempt", context.Request);
                string sco = getRequestUrl("sco", context.Request);
                string subSco = getRequestUrl("subSco", context.Request);
                string group = getRequestUrl("group", context.Request);
                handleCatalog(context.Response, attempt, sco, subSco, group, urlBase);
            }
            else if (routeMatch(requestRoute, urlCombine(applicationPath, "hyper/server/storage/read")))
            {
                // A missing id becomes "" here, which handleRead still rejects through its
                // IsNullOrEmpty check.
                string id = getRequestUrlString("id", context.Request);
                handleRead(context.Response, id);
            }
            else if (routeMatch(requestRoute, urlCombine(applicationPath, "hyper/server/storage/")))
            {
                // The bare storage route serves the HTML status page; it is tested with the same
                // exact match, so the readme route below is not shadowed.
                writeStatus(context.Response, request.ApplicationPath);
            }
            else if (routeMatch(requestRoute, urlCombine(applicationPath, "hyper/server/storage/readme.txt")))
            {
                writeReadme(context.Response);
            }
            else
            {
                // Unknown routes are the only case in ProcessRequest answered with HTTP 404
                // directly.
                writeError(context.Response, "not-found", "Unknown endpoint, please open 'storageserver/' to see the valid endpoints", 404);
            }
        }

        /// <summary>
        /// Get the folder that is used to store all the stored blobs.
        /// </summary>
        private static string getOutputFolder()
        {
            // Every handler derives blob locations from this one root, so add, read, delete and
            // catalog all agree on where files live.
            return Path.Combine(Path.GetTempPath(), "hyper_storage");
        }

        /// <summary>
        /// Get the canonical path for a file or folder (no support links, e.g /foo/../bar/).
        /// </summary>
        private static string getCanonicalPath(string folder)
        {
            // Uri.LocalPath turns an absolute path into its local form; the catalog uses it on
            // both the root and each found file so that prefix lengths line up.
            return new Uri(folder).LocalPath;
        }

        /// <summary>
        /// Check that a path stays inside the folder once "..", absolute paths and the like are resolved.
        /// </summary>
        private static bool isInFolder(string folder, string path)
        {
            // A separator is appended to the folder so a sibling such as "hyper_storage2/x" is not
            // accepted as a prefix match, and both sides are fully resolved so an id containing
            // ".." or an absolute path is checked where it really points.
            return Path.GetFullPath(path).StartsWith(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Handle the "enabled" message.
        /// </summary>
        private void handleEnabled(HttpResponse r)
        {
            // The value "true" goes through writeJsonTagDirect unquoted, so the body is a JSON
            // boolean: "{", newline, two spaces, "\"storage\": true", newline, "}".
            r.ContentType = "application/json";
            r.Write('{');
            JsonFormat f = new JsonFormat();
            bool addComma = false;
            writeJsonTagDirect(r.Output, "storage", "true", ref addComma, f);
            if (f.lineBreak)
            {
                r.Write("\n}\n");
            }
            else
            {
                r.Write('}');
            }
        }

        /// <summary>
        /// Sanitize a string so that it can be used as a path containing not 
        /// containing any file-system specific characters like slash and
        /// other string from http://msdn.microsoft.com/en-us/library/windows/desktop/aa365247%28v=vs.85%29.aspx
        /// and not made only of dots (like "..", which would leave the folder).
        /// </summary>
        private static string fileNameFilter(string fileName)
        {
            // Each reserved character becomes "#", e.g. "a/b" gives "a#b"; a name made only of
            // dots is replaced as a whole, so ".." gives a single "#". An empty string has no
            // match and is returned empty.
            return new Regex("[\0\"\\\\<>:/|?*]|^\\.+$").Replace(fileName, "#");
        }

        /// <summary>
        /// Sanitize a string so that it can be used as a path containing not 
        /// containing any file-system specific characters but still allowing
        /// forward-slas.
        /// </summary>
        private static string groupNameFilter(string groupName)
        {
            // All trailing slashes go, e.g. "g//" becomes "g". fileNameFilter then turns any inner
            // '/' into '#' as well, so "a/b/" ends up as "a#b".
            if (groupName.EndsWith("/"))
            {
                groupName = groupName.TrimEnd(new char[] { '/' });
            }
            groupName = fileNameFilter(groupName);
            return groupName;
        }

        /// <summary>
        /// Get the attempts folder name based on the passed-in fingerprint..
        /// </summary>
        private static string getAttemptText(string attempt)
        {
            // An attempt that parses as an unsigned number is read as milliseconds since the Unix
            // epoch and turned into a folder-friendly timestamp; anything else, including null, is
            // returned unchanged.
            ulong attemptNumber;
            if (ulong.TryParse(attempt, out attemptNumber))
            {
                try
                {
                    // AddMilliseconds throws when the result falls outside DateTime's range; the
                    // catch then falls back to the raw text.
                    DateTime attemptDateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(attemptNumber);
                    // Round-trip format with ':' replaced, e.g. "1000" gives
                    // "1970-01-01T00-00-01.0000000Z". This text does not parse as a number, so
                    // passing it back as an attempt leaves it unchanged.
                    return attemptDateTime.ToString("o").Replace(':', '-');
                }
                catch (Exception)
                {
                    return attempt;
                }
            }
            else
            {
                return attempt;
            }
        }

        /// <summary>
        /// Handle update and add messages.  Applies sanitization before checking
        /// the path.  May change the "group" folder, e.g. add/update.
        /// </summary>
        private void handleAddUpdate(HttpResponse r, Stream body, string contentType, bool isUpdate, string id, string attempt, string sco, string subSco, string tag, string meta, string group, string urlBase)
        {
            // Characters outside these sets only cause warnings further down.
            Regex tagChars = new Regex("[^a-zA-Z0-9.-]");
            Regex groupChars = new Regex("[^a-zA-Z0-9/.-]");
            List<string> warnings = new List<string>();

            // We store all blobs in the temp folder.
            string myFolder = getOutputFolder();
            // Update reloads the stored metadata so fields the request leaves out can be carried
            // over.
            if (isUpdate)
            {
                // Validation failures here and below answer with HTTP 200 and an "error" key, so
                // clients must inspect the body rather than the status.
                if (string.IsNullOrEmpty(id))
                {
                    writeError(r, "missing_blobid", "Blob id is missing", 200);
                    return;
                }

                // The id is a relative base path such as attempt/sco/group/guid. Combined with the
                // root it must stay inside the folder and have its .json file, or the update is
                // refused.
                string jsonFile = Path.Combine(myFolder, id) + ".json";
                if (!isInFolder(myFolder, jsonFile) || !File.Exists(jsonFile))
                {
                    writeError(r, "unknown_blobid", "Blob not found", 200);
                    return;
                }

                StorageServerJson json;
                try
                {
                    using (var reader = File.OpenText(jsonFile))
                    {
                        JavaScriptSerializer jsonParser = new JavaScriptSerializer();
                        // JavaScriptSerializer fills StorageServerJson's public fields by matching
                        // the keys this handler writes.
                        json = jsonParser.Deserialize<StorageServerJson>(reader.ReadToEnd());
                    }
                }
                catch (SystemException e)
                {
                    writeError(r, "update_error", "Exception: " + e.Message, 500);
                    return;
                }

                // A group or meta value sent with the update replaces the stored one; only an
                // absent (null) parameter keeps the old value, so "group=" clears it.
                if (group == null)
                {
                    group = json.group;
                }

                if (meta == null)
                {
                    meta = json.meta;
                }

                // Force the same sco value as before
                sco = json.sco;
                // The attempt still comes from this request, so the rewritten blob lands under the
                // attempt folder given now, with the old sco and subSco.
                subSco = json.subSco;
            }
            else
            {
                // "D" format is the hyphenated 36-character GUID without braces; it becomes the
                // blob's base file name.
                id = Guid.NewGuid().ToString("D");
                if (string.IsNullOrEmpty(sco))
                {
                    // Add requires a sco; the GUID generated above is discarded.
                    writeError(r, "missing_scoId", "Missing mandatory scoId field", 200);
                    return;
                }
            }

            if (string.IsNullOrEmpty(tag))
            {
                // Both add and update need a tag, even though update could read the old one.
                writeError(r, "missing_tag", "Missing mandatory tag field", 200);
                return;
            }

            // Sanitize tag
            string newTag = tagChars.Replace(tag, "");
            // Any character outside ASCII letters, digits, dot and dash makes the stripped copy
            // differ, which adds a warning.
            if (tag != newTag)
            {
                warnings.Add("Tag '" + tag + "' contained illegal characters. A tag name should only contain english alphabets, dash, dot and numbers");
            }

            // Truncation keeps the first 20 characters, e.g. a 25-character tag loses its last 5,
            // and a warning is added.
            if (tag.Length > 20)
            {
                tag = tag.Substring(0, 20);
                warnings.Add("Tag was more than 20 characters and has been truncated");
            }

            // Meta is optional; a null meta stays null and is then left out of the stored JSON
            // because writeJsonTag skips null values.
            if (meta != null && meta.Length > 1000)
            {
                meta = meta.Substring(0, 1000);
                warnings.Add("Meta was more than 1000 characters and has been truncated");
            }

            // Group is optional; "" lets the trimming and length checks run without null checks.
            if (group == null)
            {
                group = "";
            }

            // Remove trailing slash for sanitization
            group = group.TrimEnd(new char[] { '/' });
            // Same detection as for the tag, except that '/' is allowed in group names.
            string newGroup = groupChars.Replace(group, "");
            if (group != newGroup)
            {
                warnings.Add("Group '" + group + "' contained illegal characters. A group name should only contain english alphabets, dash, dot, forward-slash and numbers");
            }

            // 39 leaves room for the trailing slash added next, so a 45-character group becomes 39
            // characters plus "/" for 40 in all.
            if (group.Length > 39)
            {
                group = group.Substring(0, 39);
                warnings.Add("Group was more than 40 characters (including trailing slash) and has been truncated");
            }

            // Always add a trailing forward-slash to group.  Sole purpose of this is to make 'CSGo' not return 'CSGoh'
            group = group + "/";

            // Null when no attempt was sent; the path building below then leaves the attempt
            // segment out.
            string sanitizedAttempt = getAttemptText(attempt);

            if (isUpdate)
            {
                // Remove old files.
                string oldFile = Path.Combine(myFolder, id);
                // Only the last segment after the platform separator survives, so the rewritten
                // files keep the old GUID name under the folder built below.
                id = id.Substring(id.LastIndexOf(Path.DirectorySeparatorChar) + 1); // Ensure only the id (not the "<path>" before it) is returned.

                try
                {
                    // File.Delete does not throw for a missing file, so a blob lacking one of its
                    // two files can still be updated.
                    File.Delete(oldFile + ".json");
                    File.Delete(oldFile + ".hyperfile");
                }
                catch (SystemException e)
                {
                    writeError(r, "update_error", "Could not delete old files. Exception: " + e.Message, 500);
                    return;
                }
            }

            string realFile;
            {
                // Sanitize for writing to disk.
                // E.g. attempt\sco\group\id (but not literally)
                string storageFile = "";
                // Segments are added only when non-empty, e.g. attempt "0", sco "s1" and group
                // "g/" give "1970-01-01T00-00-00.0000000Z/s1/g". A group of "/" filters to "", and
                // Path.Combine with "" adds nothing.
                if (!string.IsNullOrEmpty(sanitizedAttempt))
                {
                    storageFile = fileNameFilter(sanitizedAttempt);
                }
                if (!string.IsNullOrEmpty(sco))
                {
                    storageFile = Path.Combine(storageFile, fileNameFilter(sco));
                }
                if (!string.IsNullOrEmpty(group))
                {
                    storageFile = Path.Combine(storageFile, groupNameFilter(group));
                }

                // Absolute file path
                realFile = Path.Combine(myFolder, storageFile);

                // Ensure the directory exists (or ignore if exists).
                Directory.CreateDirectory(realFile);

                // Add id to file name
                realFile = Path.Combine(realFile, id);

                // Add id to intended file path
                storageFile = Path.Combine(storageFile, id);

                // Is the blob stored ok?
                DateTime now = DateTime.UtcNow;
                var f = new JsonFormat();
                try
                {
                    // CreateNew throws if the file already exists; the body stream is copied byte
                    // for byte with no size limit.
                    using (FileStream fs = new FileStream(realFile + ".hyperfile", FileMode.CreateNew))
                    {
                        body.CopyTo(fs);
                    }
                    // The metadata file is rewritten from scratch with the same writer helpers
                    // used for responses, so its keys match StorageServerJson.
                    using (StreamWriter s = new StreamWriter(realFile + ".json", false, Encoding.UTF8))
                    {
                        s.Write('{');
                        bool addComma = false;
                        writeJsonTag(s, "sco", sco, ref addComma, f);
                        // Only write sub-sco tag if it has a value.
                        if (!string.IsNullOrEmpty(subSco))
                        {
                            writeJsonTag(s, "subSco", subSco, ref addComma, f);
                        }

                        // The id is stored wrapped in braces, e.g. "{guid}", and the catalog later
                        // uses this braced value as each entry's key.
                        writeJsonTag(s, "id", "{" + id + "}", ref addComma, f);
                        writeJsonTag(s, "tag", tag, ref addComma, f);
                        writeJsonTag(s, "meta", meta, ref addComma, f);
                        writeJsonTag(s, "group", group, ref addComma, f);
                        // UTC time in round-trip format, recorded when the blob is written.
                        writeJsonTag(s, "date", now.ToString("o"), ref addComma, f);
                        // Kept so handleRead can return the blob with the content type it was
                        // uploaded with.
                        writeJsonTag(s, "content_type", contentType, ref addComma, f);
                        if (f.lineBreak)
                        {
                            s.Write("\n}\n");
                        }
                        else
                        {
                            s.Write('}');
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any failure while writing the two files ends the request with HTTP 500 and
                    // the exception message.
                    writeError(r, "write_error", "Exception: " + e.Message, 500);
                    return;
                }

                r.ContentType = "application/json";
                r.Write('{');
                bool addCommaEnd = false;
                // EscapeDataString also escapes the path separators, so the whole relative path
                // travels as one query value and comes back as the id that read, delete and update
                // expect.
                string urlId = "?id=" + Uri.EscapeDataString(storageFile);
                writeJsonTag(r.Output, "id", "{" + id + "}", ref addCommaEnd, f);
                writeJsonTag(r.Output, "tag", tag, ref addCommaEnd, f);
                writeJsonTag(r.Output, "group", group, ref addCommaEnd, f);
                writeJsonTag(r.Output, "read", urlBase + "read" + urlId, ref addCommaEnd, f);
                writeJsonTag(r.Output, "delete", urlBase + "delete" + urlId, ref addCommaEnd, f);
                // The update link carries the timestamp form of the attempt, which getAttemptText
                // returns unchanged, so an update made through it writes to the same attempt
                // folder.
                writeJsonTag(r.Output, "update", urlBase + "update" + urlId + "&attempt=" + sanitizedAttempt, ref addCommaEnd, f);
                if (warnings.Count > 0)
                {
                    // The warnings array is written only when there is at least one warning.
                    writeJsonTag(r.Output, "warnings", warnings, ref addCommaEnd, f);
                }
                if (f.lineBreak)
                {
                    r.Write("\n}\n");
                }
                else
                {
                    r.Write('}');
                }
            }
        }

        /// <summary>
        /// Delete a file...  
        /// </summary>
        private void handleDelete(HttpResponse r, string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                // HTTP 200 with an error body, in line with the add and update validation errors.
                writeError(r, "missing_blobid", "Blob id is missing", 200);
                return;
            }
            // Known file name
            string myFolder = getOutputFolder();
            // The id is resolved the same way as in update and read; the .json file is the marker
            // that a blob exists.
            string blobFile = Path.Combine(myFolder, id);
            if (!isInFolder(myFolder, blobFile) || !File.Exists(blobFile + ".json"))
            {
                writeError(r, "delete_error", "Blob does not exist", 200);
                return;
            }
            try
            {
                File.Delete(blobFile + ".json");
                // A missing .hyperfile does not make the delete fail, since File.Delete ignores
                // absent files.
                File.Delete(blobFile + ".hyperfile");

                var f = new JsonFormat();
                r.ContentType = "application/json";
                r.Write('{');
                bool addComma = false;
                // Echoes the id as given, i.e. the relative path rather than the braced GUID.
                writeJsonTag(r.Output, "id", id, ref addComma, f);
                if (f.lineBreak)
                {
                    r.Write("\n}\n");
                }
                else
                {
                    r.Write('}');
                }
            }
            catch (SystemException e)
            {
                writeError(r, "delete_error", "Exception: " + e.Message, 500);
            }
        }

        /// <summary>
        /// Return a catalog of all the blobs stored in Hyper.  This is filtered
        /// by the parameters...
        /// </summary>
        private void handleCatalog(HttpResponse r, string attempt, string sco, string subSco, string group, string urlBase)
        {
            // Results are built in a StringWriter and written only at the end, so an error in the
            // middle replaces the whole catalog.
            string myFolder = getOutputFolder();
            string canonicalOutputPath = getCanonicalPath(myFolder);
            // Accessing a folder on a different device is not supported so it is ok to look at absolute URL
            int canonicalOutputPathLen = canonicalOutputPath.Length + (canonicalOutputPath.EndsWith("/") ? 0 : 1);
            // Search root; it narrows to the attempt and sco folders using the same filters add
            // used, so equal inputs reach equal folders.
            string fileSearch = myFolder;

            string sanitizedAttempt = getAttemptText(attempt);
            if (!string.IsNullOrEmpty(sanitizedAttempt))
            {
                fileSearch = Path.Combine(fileSearch, fileNameFilter(sanitizedAttempt));
            }
            if (!string.IsNullOrEmpty(sco))
            {
                fileSearch = Path.Combine(fileSearch, fileNameFilter(sco));
            }
            var f = new JsonFormat();
            var output = new StringWriter();
            // colonSpace changes only the spacing of the opening text; both forms open the same
            // nested catalog object.
            if (f.colonSpace)
            {
                output.Write("{ \"catalog\": {");
            }
            else
            {
                output.Write("{\"catalog\":{");
            }
            bool addComma = false;
            try
            {
                string fileExt = ".json";
                // Without a group only the search root is scanned. With a group every directory
                // below it whose name starts with the filtered group is scanned, each one
                // recursively.
                foreach (string folder in (string.IsNullOrEmpty(group) ? Enumerable.Repeat(fileSearch, 1) : Directory.EnumerateDirectories(fileSearch, groupNameFilter(group) + "*", SearchOption.AllDirectories)))
                {
                    // Every .json metadata file below the folder is a catalog candidate, however
                    // deeply nested.
                    foreach (string fileName in Directory.EnumerateFiles(folder, "*" + fileExt, SearchOption.AllDirectories))
                    {
                        try
                        {
                            using (var reader = File.OpenText(fileName))
                            {
                                JavaScriptSerializer jsonParser = new JavaScriptSerializer();
                                StorageServerJson json = jsonParser.Deserialize<StorageServerJson>(reader.ReadToEnd());
                                // Check sub-sco filter
                                if (!string.IsNullOrEmpty(subSco) && subSco != json.subSco) continue;

                                string urlCanonicalReadPath = getCanonicalPath(fileName);
                                // The id is the file's path relative to the root without ".json",
                                // the same relative base path that add returns, escaped as one
                                // query value.
                                string urlReadId = urlBase + "read?" + "id=" + Uri.EscapeDataString(urlCanonicalReadPath.Substring(canonicalOutputPathLen, urlCanonicalReadPath.Length - fileExt.Length - canonicalOutputPathLen));
                                string urlDeleteId = urlBase + "delete?" + "id=" + Uri.EscapeDataString(urlCanonicalReadPath.Substring(canonicalOutputPathLen, urlCanonicalReadPath.Length - fileExt.Length - canonicalOutputPathLen));
                                // The update link reuses the attempt text from this request, which
                                // is null or "" when no attempt filter was given.
                                string urlUpdateId = urlBase + "update?" + "attempt=" + sanitizedAttempt + "&id=" + Uri.EscapeDataString(urlCanonicalReadPath.Substring(canonicalOutputPathLen, urlCanonicalReadPath.Length - fileExt.Length - canonicalOutputPathLen));

                                // Metadata without an id is skipped and does not affect comma
                                // placement.
                                if (json != null && !string.IsNullOrEmpty(json.id))
                                {
                                    if (addComma)
                                    {
                                        output.Write(',');
                                    }

                                    if (f.lineBreak)
                                    {
                                        output.Write('\n');
                                    }
                                    // Entry keys use the fixed default indent, while their members
                                    // use the JsonFormat indent through the tag writers.
                                    writeIndent(output, JsonFormat.defaultIndent);
                                    output.Write('"');
                                    output.Write(escapeJsonString(json.id));
                                    output.Write("\":");
                                    if (f.colonSpace)
                                    {
                                        output.Write(' ');
                                    }
                                    output.Write('{');

                                    bool addCommaAttr = false;
                                    // Empty or missing fields are left out of each entry; subSco
                                    // appears under the key "subsco_id".
                                    writeJsonTagNoneEmpty(output, "id", json.id, ref addCommaAttr, f);
                                    if (!string.IsNullOrEmpty(json.subSco))
                                    {
                                        writeJsonTagNoneEmpty(output, "subsco_id", json.subSco, ref addCommaAttr, f);
                                    }
                                    writeJsonTagNoneEmpty(output, "tag", json.tag, ref addCommaAttr, f);
                                    writeJsonTagNoneEmpty(output, "meta", json.meta, ref addCommaAttr, f);
                                    writeJsonTagNoneEmpty(output, "group", json.group, ref addCommaAttr, f);
                                    writeJsonTagNoneEmpty(output, "date", json.date, ref addCommaAttr, f);
                                    writeJsonTagNoneEmpty(output, "read", urlReadId, ref addCommaAttr, f);
                                    writeJsonTagNoneEmpty(output, "delete", urlDeleteId, ref addCommaAttr, f);
                                    writeJsonTagNoneEmpty(output, "update", urlUpdateId, ref addCommaAttr, f);

                                    if (f.lineBreak)
                                    {
                                        output.Write('\n');
                                    }
                                    writeIndent(output, JsonFormat.defaultIndent);
                                    output.Write('}');
                                    // Set only after an entry is written, so the first entry gets
                                    // no leading comma.
                                    addComma = true;
                                }
                            }
                        }
                        catch (SystemException e)
                        {
                            // One unreadable or malformed metadata file stops the catalog and
                            // answers with HTTP 404; nothing from the StringWriter is sent.
                            writeError(r, "entry_error", "Exception: " + e.Message, 404);
                            return;
                        }
                    }
                }
            }
            catch (DirectoryNotFoundException)
            {
            }
            // Closes the catalog object and then the outer object.
            if (f.lineBreak)
            {
                output.Write("\n}}\n");
            }
            else
            {
                output.Write("}}");
            }
            // Catalog results change with every add, update or delete, so caching is disabled.
            setNoCache(r);
            r.ContentType = "application/json";
            r.Write(output);
        }

        /// <summary>
        /// Print the content of a blob.
        /// </summary>
        private void handleRead(HttpResponse r, string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                // getRequestUrlString turned a missing id into "", which this check treats like an
                // empty one.
                writeError(r, "missing_blobid", "Blob id is missing", 200);
                return;
            }
            // Known file name
            string myFolder = getOutputFolder();
            string blobFile = Path.Combine(myFolder, id);
            // Same containment check as update and delete, but answered with HTTP 404.
            if (!isInFolder(myFolder, blobFile))
            {
                writeError(r, "read_error", "Blob does not exist", 404);
                return;
            }
            try
            {
                using (var reader = File.OpenText(blobFile + ".json"))
                {
                    JavaScriptSerializer jsonParser = new JavaScriptSerializer();
                    // The metadata is read first, so a missing .json fails with a not-found
                    // exception before any body bytes are sent.
                    r.ContentType = jsonParser.Deserialize<StorageServerJson>(reader.ReadToEnd()).content_type;
                }
                using (FileStream fs = File.Open(blobFile + ".hyperfile", FileMode.Open))
                {
                    // The stored body is streamed back unchanged under the content type recorded
                    // at upload.
                    fs.CopyTo(r.OutputStream);
                }
            }
            catch (SystemException e)
            {
                // Missing files, parse errors and I/O errors are all reported as HTTP 404.
                writeError(r, "read_error", "Exception: " + e.Message, 404);
            }
        }

        /// <summary>
        /// This class is used by the JSON serializer.
        /// </summary>
        class StorageServerJson
        {
            /// <summary>
            /// Field names match the keys written in handleAddUpdate; fields absent from a file
            /// stay null.
            /// </summary>
            public string sco;
            public string subSco;
            public string id;
            public string tag;
            public string meta;
            public string group;
            public string date;
            public string content_type;
        }

        /// <summary>
        /// Combine two URLs... 
        /// </summary>
        private string urlCombine(string s1, string s2)
        {
            // An empty side returns the other side unchanged.
            if (String.IsNullOrEmpty(s1)) return s2;
            if (String.IsNullOrEmpty(s2)) return s1;
            bool s1EndsInSlash = (s1[s1.Length - 1] == '/');
            bool s2StartsWithSlash = (s2[0] == '/');
            if (s1EndsInSlash && s2StartsWithSlash)
            {
                // Exactly one slash remains at the join, e.g. "/a/" and "/b" give "/a/b"; "/a" and
                // "b" give "/a/b"; "/a/" and "b" are simply concatenated.
                return s1.Substring(0, s1.Length - 1) + s2;
            }
            if (!s1EndsInSlash && !s2StartsWithSlash)
            {
                return s1 + "/" + s2;
            }
            return s1 + s2;
        }

        /// <summary>
        /// Check if the request route matches the expected route (case insensitive)
        /// </summary>
        private bool routeMatch(string requestRoute, string route)
        {
            // Invariant-culture comparison that ignores case, so "/HYPER/server/STORAGE/read"
            // matches the read route.
            return (string.Compare(requestRoute, route, StringComparison.InvariantCultureIgnoreCase) == 0);
        }

        /// <summary>
        /// Turn off browser caching for this request.
        /// </summary>
        private void setNoCache(HttpResponse r)
        {
            // Sets both no-cache and no-store, so clients neither reuse nor keep the response.
            r.Cache.SetCacheability(HttpCacheability.NoCache);
            r.Cache.SetNoStore();
        }

        /// <summary>
        /// Get the request value, or an empty string if it is missing.
        /// </summary>
        private string getRequestUrlString(string tag, HttpRequest request)
        {
            // Never returns null; callers that treat absence and "" alike can use it.
            return request.QueryString[tag] ?? "";
        }

        /// <summary>
        /// Get the request value and return as-is.
        /// </summary>
        private string getRequestUrl(string tag, HttpRequest request)
        {
            // Null when the parameter is absent and "" for "?name=", which lets the update merge
            // tell "keep old value" from "clear it".
            return request.QueryString[tag];
        }

        /// <summary>
        /// Sanitize the text for inserting into HTML.
        /// </summary>
        private string escapeHtml(string text)
        {
            // Used for the storage folder URL on the status page.
            return HttpUtility.HtmlEncode(text);
        }

        /// <summary>
        /// Sanitize the text for JSon compliance.
        /// </summary>
        private string escapeJsonString(string text)
        {
            StringBuilder ss = new StringBuilder();
            for (int i = 0; i != text.Length; i++)
            {
                char c = text[i];
                switch (c)
                {
                    case '"': ss.Append("\\\""); break;
                    case '\t': ss.Append("\\t"); break;
                    case '\b': ss.Append("\\b"); break;
                    case '\f': ss.Append("\\f"); break;
                    case '\r': ss.Append("\\r"); break;
                    case '\n': ss.Append("\\n"); break;
                    case '\\': ss.Append("\\\\"); break;
                    default: ss.Append(c < ' ' ? "\\u" + ((int)c).ToString("x4") : c.ToString()); break;
                }
            }
            return ss.ToString();
        }

        /// <summary>
        /// Write the correct amount of space to the text output stream.
        /// </summary>
        private void writeIndent(TextWriter r, int indent)
        {
            // Writes exactly indent spaces; 0 writes nothing.
            for (int i=0; i!=indent; i++)
            {
                r.Write(' ');
            }
        }

        /// <summary>
        /// Write JSon output
        /// </summary>
        private void writeJsonTagDirect(TextWriter r, string tag, string value, ref bool addComma, JsonFormat f)
        {
            // The value is written raw, so callers must pass valid JSON text such as a quoted
            // string, a literal or an array. A null value writes nothing and leaves the comma flag
            // as it was.
            if (value != null)
            {
                if (addComma)
                {
                    r.Write(',');
                }
                if (f.lineBreak)
                {
                    r.Write('\n');
                }
                writeIndent(r, f.indent);
                r.Write('"');
                r.Write(escapeJsonString(tag));
                r.Write("\":");
                if (f.colonSpace)
                {
                    r.Write(' ');
                }
                r.Write(value);
                // The shared flag makes every later member of the same object start with a comma.
                addComma = true;
            }
        }

        /// <summary>
        /// Write JSon output as a string.
        /// </summary>
        private void writeJsonTag(TextWriter r, string tag, string value, ref bool addComma, JsonFormat f)
        {
            if (value != null)
            {
                // Quotes and escapes the value, then writes it through the raw writer.
                writeJsonTagDirect(r, tag, '"' + escapeJsonString(value) + '"', ref addComma, f);
            }
        }

        /// <summary>
        /// Write JSon output as an array.
        /// </summary>
        private void writeJsonTag(TextWriter r, string tag, List<string> values, ref bool addComma, JsonFormat f)
        {
            if (values != null)
            {
                // Each element goes on its own line indented by indent + 4 (6 by default), and the
                // bracket closes right after the last element; an empty list gives "[]".
                string str = "[";
                bool firstValue = true;
                foreach (var value in values)
                {
                    if (!firstValue) str += ',';
                    str += '\n' + new string(' ', f.indent + 4) + '"' + escapeJsonString(value) + '"';
                    firstValue = false;
                }
                str += "]";
                writeJsonTagDirect(r, tag, str, ref addComma, f);
            }
        }

        /// <summary>
        /// Write JSon output for a string that is both optional and may return
        /// an empty string.
        /// </summary>
        private void writeJsonTagNoneEmpty(TextWriter r, string tag, string value, ref bool addComma, JsonFormat f)
        {
            // Unlike writeJsonTag this also drops "", so catalog entries have no empty fields.
            if (!string.IsNullOrEmpty(value))
            {
                writeJsonTag(r, tag, value, ref addComma, f);
            }
        }

        /// <summary>
        /// Emit an HTML page explaining how to use the endpoints (manually 
        /// maintained..).
        /// </summary>
        private void writeStatus(HttpResponse r, string applicationPath)
        {
            r.ContentType = "text/html";
            r.Write("<!DOCTYPE html>\r\n");
            r.Write("<html lang=\"en\" xmlns=\"http://www.w3.org/1999/xhtml\">\r\n");
            r.Write("<head>\r\n");
            r.Write("  <meta charset=\"utf-8\" />\r\n");
            r.Write("  <title>Hyper Storage Server Status</title>\r\n");
            r.Write("</head>\r\n");
            r.Write("<body>\r\n");
            r.Write("  <h1>Hyper Storage Server Status</h1>\r\n");
            r.Write("    <p>Please start reading this: <a href=\"readme.txt\">readme.txt</a></p>\r\n");
            string outputDirUrl = "file:///" + getOutputFolder().Replace('\\', '/');
            r.Write("    <p>The files are stored in the <a href='" + escapeHtml(outputDirUrl) + "'>" + escapeHtml(outputDirUrl) + "</a> folder<p>\r\n");
            r.Write("    <p>The endpoints are here:<ul>\r\n");
            // A relative base from the application path, e.g. "/" gives "/hyper/server/storage/".
            // The page's "readme.txt" link is relative too, so it resolves to the readme route
            // when the page is served from the storage route.
            string urlBase = urlCombine(applicationPath, "/hyper/server/storage/");
            r.Write("      <li><a href=\"" + urlBase + "add\">" + urlBase + "add</a></li>\r\n");
            r.Write("       <li><a href=\"" + urlBase + "update\">" + urlBase + "update</a></li>\r\n");
            r.Write("      <li><a href=\"" + urlBase + "catalog\">" + urlBase + "catalog</a></li>\r\n");
            r.Write("      <li><a href=\"" + urlBase + "read\">" + urlBase + "read</a></li>\r\n");
            r.Write("       <li><a href=\"" + urlBase + "delete\">" + urlBase + "delete</a></li>\r\n");
            r.Write("    </p></ul>\r\n");
            r.Write("</body>\r\n");
            r.Write("</html>\r\n");
        }

        /// <summary>
        /// Get the embedded "readme.txt" and return it as the output.
        /// </summary>
        private void writeReadme(HttpResponse r)
        {
            r.ContentType = "text/plain";
            try
            {
                System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
                // GetManifestResourceStream returns null when the resource is not embedded; CopyTo
                // then throws, and the catch reports it as text.
                using (Stream reader = assembly.GetManifestResourceStream("hyper_storage_server.readme.txt"))
                {
                    reader.CopyTo(r.OutputStream);
                }
            }
            catch (Exception e)
            {
                // The content type is already text/plain, so the exception text is shown as the
                // body.
                r.Write("Can not open resource: " + e);
            }
        }

        /// <summary>
        /// Write out JSon error response with some custom HTTP status codes.
        /// </summary>
        private void writeError(HttpResponse r, string error, String description, int statusCode)
        {
            // Every error disables caching and returns a JSON object with "error" and
            // "description" members.
            setNoCache(r);
            r.ContentType = "application/json";
            r.Write("{\n");
            JsonFormat f = new JsonFormat();
            bool addComma = false;
            writeJsonTag(r.Output, "error", error, ref addComma, f);
            // A null description becomes "", so the description member is always written.
            writeJsonTag(r.Output, "description", description ?? "", ref addComma, f);
            r.Write("}\n");
            // Status is set after the body is written; callers choose 200, 404 or 500 per case.
            r.StatusCode = statusCode;
        }
    }
}
