// Stand-in for EPiServer CMS (the host program, not served by any registry here): framework parts
// (initialization, file-backed blobs, cache policy, localization from the language XML files, client resources).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using System.Xml.Linq;

namespace EPiServer.Framework
{
    [AttributeUsage(AttributeTargets.Class)]
    public class InitializableModuleAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ModuleDependencyAttribute : Attribute
    {
        /// <summary>
        /// The dependencies are dropped, so Initialize runs modules in the order the assemblies
        /// list their types, not after the modules they depend on as EPiServer does.
        /// </summary>
        public ModuleDependencyAttribute(params Type[] dependencies)
        {
        }
    }

    public interface IInitializableModule
    {
        void Initialize(Initialization.InitializationEngine context);
        void Uninitialize(Initialization.InitializationEngine context);
        void Preload(string[] parameters);
    }
}

namespace EPiServer.Framework.Initialization
{
    /// <summary>Runs the initializable modules of the loaded assemblies, and unhooks them again.</summary>
    public class InitializationEngine
    {
        private readonly List<IInitializableModule> _modules = new List<IInitializableModule>();

        public void Initialize()
        {
            var types = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && !a.GlobalAssemblyCache).SelectMany(a => a.GetExportedTypes())
                .Where(t => t.IsDefined(typeof(InitializableModuleAttribute), false) && typeof(IInitializableModule).IsAssignableFrom(t));
            foreach (var type in types)
            {
                var module = (IInitializableModule)Activator.CreateInstance(type);
                module.Initialize(this);
                _modules.Add(module);
            }
        }

        public void Uninitialize()
        {
            // Modules are uninitialized in the order they were initialized, while EPiServer goes
            // in reverse order.
            foreach (var module in _modules)
                module.Uninitialize(this);
            _modules.Clear();
        }
    }
}

namespace EPiServer.Framework.Blobs
{
    /// <summary>Binary data kept in a file below the blob folder.</summary>
    public class Blob
    {
        public Blob(Uri id, string filePath)
        {
            ID = id;
            FilePath = filePath;
        }

        public Uri ID { get; private set; }

        public string FilePath { get; private set; }

        public Stream OpenWrite()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            return File.Create(FilePath);
        }

        public Stream OpenRead()
        {
            return File.OpenRead(FilePath);
        }
    }

    public class BlobFactory
    {
        public BlobFactory()
        {
            RootPath = HostingEnvironment.IsHosted
                ? HostingEnvironment.MapPath("~/App_Data/blobs")
                : Path.Combine(Path.GetTempPath(), "CymeVanBlobs");
        }

        public string RootPath { get; private set; }

        public Blob CreateBlob(Uri container, string extension)
        {
            var id = new Uri(container, Guid.NewGuid().ToString("N") + extension);
            return new Blob(id, Path.Combine(RootPath, id.Host, id.AbsolutePath.TrimStart('/')));
        }
    }
}

namespace EPiServer.Framework.Cache
{
    public enum CacheTimeoutType { Undefined, Sliding, Absolute }

    public class CacheEvictionPolicy
    {
        public CacheEvictionPolicy(TimeSpan expiration, CacheTimeoutType timeoutType)
        {
            Expiration = expiration;
            TimeoutType = timeoutType;
        }

        public TimeSpan Expiration { get; private set; }

        public CacheTimeoutType TimeoutType { get; private set; }
    }
}

namespace EPiServer.Framework.Localization
{
    /// <summary>
    /// Texts from the language files (EPiServer's XML form: languages/language[@id]/path/to/key),
    /// read from the site's lang folder, or from lang beside the assemblies outside a web site.
    /// </summary>
    public class LocalizationService
    {
        private readonly Dictionary<string, Dictionary<string, string>> _languages =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public LocalizationService()
        {
            var folder = HostingEnvironment.IsHosted
                ? HostingEnvironment.MapPath("~/lang")
                : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lang");
            if (!Directory.Exists(folder))
                return;
            foreach (var file in Directory.GetFiles(folder, "*.xml"))
            {
                foreach (var language in XDocument.Load(file).Root.Elements("language"))
                {
                    Dictionary<string, string> texts;
                    var id = (string)language.Attribute("id");
                    if (!_languages.TryGetValue(id, out texts))
                        _languages[id] = texts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var element in language.Descendants().Where(e => !e.HasElements))
                    {
                        var key = string.Join("/", element.AncestorsAndSelf().TakeWhile(e => e != language).Reverse().Select(e => e.Name.LocalName));
                        texts["/" + key] = element.Value;
                    }
                }
            }
        }

        public bool TryGetString(string resourceKey, out string localizedString)
        {
            Dictionary<string, string> texts;
            if (!_languages.TryGetValue(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, out texts))
                texts = _languages.Values.FirstOrDefault() ?? new Dictionary<string, string>();
            return texts.TryGetValue(resourceKey, out localizedString);
        }

        public string GetString(string resourceKey)
        {
            return GetString(resourceKey, string.Format("[Missing text '{0}' for '{1}']", resourceKey, CultureInfo.CurrentUICulture.EnglishName));
        }

        public string GetString(string resourceKey, string fallback)
        {
            string localizedString;
            return TryGetString(resourceKey, out localizedString) ? localizedString : fallback;
        }
    }
}

namespace EPiServer.Framework.Web.Resources
{
    public enum ClientResourceType { Script, Style, Html }

    [AttributeUsage(AttributeTargets.Class)]
    public class ClientResourceRegisterAttribute : Attribute
    {
    }

    public interface IRequiredClientResourceList
    {
        void Require(string path, string inlineContent, string name, ClientResourceType resourceType, IEnumerable<string> dependencies, int sortIndex, bool isStatic);
    }

    /// <summary>The client resources a rendered page requires, written as script and link tags.</summary>
    public class RequiredClientResourceList : IRequiredClientResourceList
    {
        private readonly List<Tuple<string, ClientResourceType, int>> _resources = new List<Tuple<string, ClientResourceType, int>>();

        public void Require(string path, string inlineContent, string name, ClientResourceType resourceType, IEnumerable<string> dependencies, int sortIndex, bool isStatic)
        {
            // Only the path, type and sort index are kept, and inline content, name, dependencies
            // and isStatic are dropped. So a resource required twice renders twice and no
            // dependency is pulled in, unlike EPiServer, which registers resources by name.
            _resources.Add(Tuple.Create(path, resourceType, sortIndex));
        }

        public string Render()
        {
            return string.Join(Environment.NewLine, _resources.OrderBy(r => r.Item3).Select(r => r.Item2 == ClientResourceType.Style
                ? string.Format("<link rel=\"stylesheet\" href=\"{0}\" />", HttpUtility.HtmlAttributeEncode(r.Item1))
                : string.Format("<script src=\"{0}\"></script>", HttpUtility.HtmlAttributeEncode(r.Item1))));
        }
    }
}
