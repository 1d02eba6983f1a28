// A small working replacement of the TeltaVio media bank service (the real one can't be had here).
// It serves, from a data folder (teltavio.json and files/), the calls that CymeVan's Api makes and the
// URLs that Api.GetMediaUrl builds, on 127.0.0.1. Usage: TeltaVioService.exe PORT DATA_FOLDER
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace TeltaVioService
{
    public class TeltaVioService : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, string> _tokens = new Dictionary<string, string>();
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();
        private readonly string _dataFolder;
        private readonly Dictionary<string, object> _data;

        public TeltaVioService(int port, string dataFolder)
        {
            _dataFolder = dataFolder;
            _data = _serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(dataFolder, "teltavio.json")));
            _listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            using (new TeltaVioService(int.Parse(args[0]), args[1]))
            {
                Console.WriteLine("TeltaVio service replacement at http://127.0.0.1:{0}/api/", args[0]);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var path = context.Request.Url.AbsolutePath.TrimEnd('/');
                if (path == "/api/oauth2/token" && context.Request.HttpMethod == "POST")
                {
                    string form;
                    using (var reader = new StreamReader(context.Request.InputStream))
                        form = reader.ReadToEnd();
                    var fields = HttpUtility.ParseQueryString(form);
                    var account = List("accounts").FirstOrDefault(a => (string)a["username"] == fields["username"] && (string)a["password"] == fields["password"]);
                    if (fields["grant_type"] != "password" || account == null)
                    {
                        WriteJson(response, 400, new { error = "invalid_grant" });
                        return;
                    }
                    var token = Guid.NewGuid().ToString("N");
                    lock (_tokens)
                        _tokens[token] = fields["username"];
                    WriteJson(response, 200, new { access_token = token, token_type = "bearer", expires_in = 3600 });
                    return;
                }

                var username = SignedIn(context.Request);
                if (username == null)
                {
                    WriteJson(response, 401, new { error = "invalid_token" });
                    return;
                }

                var parts = path.Split('/');
                Dictionary<string, object> media = null;
                int mediaId;
                if (parts.Length >= 5 && parts[2] == "v1" && parts[3] == "media" && int.TryParse(parts[4], out mediaId))
                {
                    media = List("media").FirstOrDefault(m => (int)m["mediaId"] == mediaId);
                    if (media == null)
                    {
                        WriteJson(response, 404, new { error = "Media " + mediaId + " not found" });
                        return;
                    }
                }

                if (media != null && parts.Length == 5)
                    WriteJson(response, 200, MediaJson(media));
                else if (media != null && parts.Length == 6 && parts[5] == "download")
                    WriteFile(response, media, context.Request.QueryString["template"]);
                else if (path == "/api/v1/templates")
                    WriteJson(response, 200, _data["templates"]);
                else if (path == "/api/accounts/settings.json")
                {
                    var account = List("accounts").First(a => (string)a["username"] == username);
                    WriteJson(response, 200, new { username = username, name = account["name"], mediaCount = List("media").Count() });
                }
                else
                    WriteJson(response, 404, new { error = "Not found" });
            }
            catch (Exception e)
            {
                WriteJson(response, 500, new { error = e.Message });
            }
        }

        /// <summary>The user of a valid token given as a Bearer header or as access_token in the query.</summary>
        private string SignedIn(HttpListenerRequest request)
        {
            var token = request.QueryString["access_token"];
            var header = request.Headers["Authorization"];
            if (header != null && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                token = header.Substring(7).Trim();
            string username = null;
            lock (_tokens)
                return token != null && _tokens.TryGetValue(token, out username) ? username : null;
        }

        /// <summary>The media as the API gives it: the entry with its file's name, dimensions and mime type.</summary>
        private object MediaJson(Dictionary<string, object> media)
        {
            var fileName = (string)media["file"];
            var mimeType = MimeMapping.GetMimeMapping(fileName);
            var classification = mimeType.StartsWith("image/") ? "image" : mimeType.StartsWith("video/") ? "video" : "document";
            string dimensions = null;
            if (classification == "image")
                using (var image = Image.FromFile(FilePath(fileName)))
                    dimensions = image.Width + "x" + image.Height;
            return new Dictionary<string, object>
            {
                { "objectId", media["objectId"] },
                { "mediaId", media["mediaId"] },
                { "name", media["name"] },
                { "fileName", fileName },
                { "dimensions", dimensions },
                { "metaData", new string[0] },
                { "propertySets", media.ContainsKey("propertySets") ? media["propertySets"] : new object[0] },
                { "deployedFiles", media.ContainsKey("deployedFiles") ? media["deployedFiles"] : new object[0] },
                { "mimetype", new { mimetype = mimeType, imagetemplate = classification == "image", videotemplate = classification == "video", classification = classification } },
                { "replacedBy", 0 },
                { "deleted", false }
            };
        }

        /// <summary>
        /// The media's file for any template (the media bank's renderer is not rebuilt);
        /// a thumbnail template gives the entry's thumbnail file when it has one.
        /// </summary>
        private void WriteFile(HttpListenerResponse response, Dictionary<string, object> media, string template)
        {
            var fileName = (string)media["file"];
            if (template != null && template.StartsWith("thumb", StringComparison.OrdinalIgnoreCase) && media.ContainsKey("thumbnail"))
                fileName = (string)media["thumbnail"];
            var bytes = File.ReadAllBytes(FilePath(fileName));
            response.StatusCode = 200;
            response.ContentType = MimeMapping.GetMimeMapping(fileName);
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        private string FilePath(string fileName)
        {
            return Path.Combine(_dataFolder, "files", Path.GetFileName(fileName));
        }

        private IEnumerable<Dictionary<string, object>> List(string name)
        {
            return ((System.Collections.ArrayList)_data[name]).Cast<Dictionary<string, object>>();
        }

        private void WriteJson(HttpListenerResponse response, int statusCode, object value)
        {
            var bytes = Encoding.UTF8.GetBytes(_serializer.Serialize(value));
            response.StatusCode = statusCode;
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
