/*
 * Lays out a copy of the example site and hosts it with ASP.NET in a separate application domain.
 * Tests can then send it GET and form POST requests and get back the rendered text. Site builds
 * the folder and the host once, on first use, and later calls reuse that host. Request splits the
 * path from the query and runs one request through HttpRuntime using WorkerRequest, which writes
 * the response into a string. PostBack scrapes the fields of a returned page's form, applies the
 * test's changes, and sends the result through Request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Hosting;

namespace CymeVan.Tests
{
    /// <summary>
    /// The example site laid out in the test's bin folder and hosted by ASP.NET in this process (its own
    /// application domain), so that pages, stores and the add-on's start run as in the host.
    /// </summary>
    public class HostedSite : MarshalByRefObject
    {
        /// <summary>
        /// Holds the remote proxy to the instance created inside the hosted domain. It is shared by
        /// every test that uses Site.
        /// </summary>
        private static HostedSite _site;

        public static HostedSite Site
        {
            get
            {
                if (_site == null)
                {
                    var bin = AppDomain.CurrentDomain.BaseDirectory;
                    // The repository root is taken as five folders above the test output folder,
                    // and the hosted root as two folders above it.
                    var repository = Path.GetFullPath(Path.Combine(bin, "../../../../.."));
                    var root = Path.GetFullPath(Path.Combine(bin, "../../hosted-site"));
                    // Removes the previous run's copy so that no stale pages or assemblies remain.
                    if (Directory.Exists(root))
                        Directory.Delete(root, true);
                    Copy(Path.Combine(repository, "example/web"), root);
                    // ApplicationHost loads HostedSite from the hosted site's bin folder, so the
                    // test binaries must be copied there before the host is created.
                    Copy(bin, Path.Combine(root, "bin"));
                    Copy(Path.Combine(repository, "src/lang"), Path.Combine(root, "lang"));
                    Directory.CreateDirectory(Path.Combine(root, "EPiServer/CymeVan"));
                    File.Copy(Path.Combine(repository, "src/Views/TeltaVioPlugIn.aspx"), Path.Combine(root, "EPiServer/CymeVan/TeltaVioPlugIn.aspx"));
                    File.Copy(Path.Combine(repository, "src/TeltaVioMenuItem.aspx"), Path.Combine(root, "EPiServer/CymeVan/TeltaVioMenuItem.aspx"));
                    // The returned object lives in the new application domain, and calls on it are
                    // marshalled there because the class derives from MarshalByRefObject.
                    _site = (HostedSite)ApplicationHost.CreateApplicationHost(typeof(HostedSite), "/", root);
                }
                return _site;
            }
        }

        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            // Copies every file in all subfolders, overwriting existing ones and creating target
            // folders as needed.
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(to, file.Substring(from.Length).TrimStart('/'));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }

        /// <summary>
        /// A null lease makes the remoted instance live as long as its domain does, so the proxy
        /// held in _site never expires between tests.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>Answers a GET (body null) or a form POST, as the site would.</summary>
        public string Request(string pathAndQuery, string body)
        {
            var output = new StringWriter();
            // Splits at the first '?' only, so a query that itself contains '?' stays whole. With
            // no '?', the query is empty.
            var parts = pathAndQuery.Split(new[] { '?' }, 2);
            // The leading '/' is removed because SimpleWorkerRequest takes the page relative to
            // the application root.
            HttpRuntime.ProcessRequest(new WorkerRequest(parts[0].TrimStart('/'), parts.Length > 1 ? parts[1] : "", output, body));
            return output.ToString();
        }

        /// <summary>
        /// Posts a page's form back as a browser would: its fields with their values, changed by the test
        /// (field names by the end of their ids; a null value unchecks a check box), and the button clicked
        /// or the control whose auto-postback fires.
        /// </summary>
        public string PostBack(string path, string html, Dictionary<string, string> changes, string button = null, string eventTarget = null)
        {
            var fields = new Dictionary<string, string>();
            // Submit inputs are left out because only the clicked button is posted. A check box is
            // sent with the value "on", and only when it carries a checked attribute, as a browser
            // does. Other inputs get their HTML-decoded value, or "" when there is none.
            foreach (Match input in Regex.Matches(html, "<input [^>]*>"))
            {
                var type = Attribute(input.Value, "type");
                if (type != "submit" && (type != "checkbox" || input.Value.Contains("checked=")))
                    fields[Attribute(input.Value, "name")] = type == "checkbox" ? "on" : HttpUtility.HtmlDecode(Attribute(input.Value, "value") ?? "");
            }
            foreach (Match select in Regex.Matches(html, "<select name=\"([^\"]+)\".*?</select>", RegexOptions.Singleline))
            {
                var options = Regex.Matches(select.Value, "<option ([^>]*)>").Cast<Match>().Select(o => o.Value).ToList();
                // A select posts its selected option's value, falls back to the first option when
                // none is selected, and posts "" when it has no options.
                fields[select.Groups[1].Value] = Attribute(options.FirstOrDefault(o => o.Contains("selected=")) ?? options.FirstOrDefault() ?? "", "value") ?? "";
            }
            foreach (Match textArea in Regex.Matches(html, "<textarea [^>]*name=\"([^\"]+)\"[^>]*>(.*?)</textarea>", RegexOptions.Singleline))
                fields[textArea.Groups[1].Value] = HttpUtility.HtmlDecode(textArea.Groups[2].Value.TrimStart('\r', '\n'));
            // Every name on the page, used to turn the short ids that tests pass in into the full
            // names ASP.NET prefixes with naming containers.
            var names = Regex.Matches(html, "name=\"([^\"]+)\"").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            foreach (var change in changes)
                fields[names.First(n => n.EndsWith(change.Key))] = change.Value;
            if (button != null)
                fields[names.First(n => n.EndsWith(button))] = "clicked";
            if (eventTarget != null)
                fields["__EVENTTARGET"] = names.First(n => n.EndsWith(eventTarget));
            // Fields whose value is null are left out, which is how a change of null unchecks a
            // check box.
            var body = string.Join("&", fields.Where(f => f.Value != null).Select(f => HttpUtility.UrlEncode(f.Key) + "=" + HttpUtility.UrlEncode(f.Value)));
            return Request(path, body);
        }

        private static string Attribute(string tag, string name)
        {
            // Needs a space before the attribute and double quotes around its value. For `<input
            // type="text" value="x">`, asking for "value" gives "x", and asking for "name" gives
            // null.
            var match = Regex.Match(tag, " " + name + "=\"([^\"]*)\"");
            return match.Success ? match.Groups[1].Value : null;
        }

        /// <summary>
        /// Completes SimpleWorkerRequest so that requests carry the exact path and an optional form
        /// body that ASP.NET reads as a POST.
        /// </summary>
        private class WorkerRequest : SimpleWorkerRequest
        {
            private readonly byte[] _body;
            private readonly string _path;

            public WorkerRequest(string page, string query, TextWriter output, string body) : base(page, query, output)
            {
                _path = "/" + page;
                // A null body marks a GET. A body is encoded as UTF-8, matching the URL-encoded
                // text built in PostBack.
                _body = body == null ? null : Encoding.UTF8.GetBytes(body);
            }

            public override string GetUriPath()
            {
                return _path;
            }

            public override string GetFilePath()
            {
                return _path;
            }

            public override string GetPathInfo()
            {
                return "";
            }

            public override string GetFilePathTranslated()
            {
                // Maps the request path onto the hosted site's folder, so that ASP.NET finds the
                // page file.
                return Path.Combine(HttpRuntime.AppDomainAppPath, _path.TrimStart('/'));
            }

            public override string GetHttpVerbName()
            {
                return _body == null ? "GET" : "POST";
            }

            public override byte[] GetPreloadedEntityBody()
            {
                return _body;
            }

            public override bool IsEntireEntityBodyIsPreloaded()
            {
                // The whole body is handed over at once, so ASP.NET never asks to read more of it.
                return true;
            }

            public override string GetKnownRequestHeader(int index)
            {
                // Without these headers ASP.NET wouldn't parse the POST body into form fields.
                if (_body != null && index == HeaderContentType)
                    return "application/x-www-form-urlencoded";
                if (_body != null && index == HeaderContentLength)
                    return _body.Length.ToString();
                return base.GetKnownRequestHeader(index);
            }
        }
    }
}
