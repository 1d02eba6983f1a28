// Stand-in for EPiServer CMS (the host program, not served by any registry here): sites, URLs and permanent links.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using EPiServer.Core;
using EPiServer.Framework.Web.Resources;
using EPiServer.ServiceLocation;

namespace EPiServer.Web
{
    public enum ContextMode { Undefined, Default, Edit, Preview }

    public class VirtualPathArguments
    {
        public ContextMode ContextMode { get; set; }
    }

    public class InitializationModule
    {
    }

    [Serializable]
    public class SiteDefinition
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public Uri SiteUrl { get; set; }
        public ContentReference StartPage { get; set; }
        public ContentReference GlobalAssetsRoot { get; set; }
        public ContentReference SiteAssetsRoot { get; set; }

        /// <summary>The site of the current request's host, else the first site.</summary>
        public static SiteDefinition Current
        {
            get
            {
                var sites = ServiceLocator.Current.GetInstance<SiteDefinitionRepository>().List().ToList();
                var request = HttpContext.Current == null ? null : HttpContext.Current.Request;
                return sites.FirstOrDefault(s => request != null && s.SiteUrl.Authority == request.Url.Authority)
                    ?? sites.FirstOrDefault() ?? new SiteDefinition();
            }
        }
    }

    public class SiteDefinitionRepository
    {
        private readonly List<SiteDefinition> _sites = new List<SiteDefinition>();

        public IEnumerable<SiteDefinition> List()
        {
            lock (_sites)
                return _sites.ToList();
        }

        public SiteDefinition Get(Guid id)
        {
            return List().FirstOrDefault(s => s.Id == id);
        }

        public void Save(SiteDefinition site)
        {
            // Sites are held only in this in-memory list and are lost with the process, whereas
            // EPiServer keeps site definitions in its database.
            lock (_sites)
            {
                _sites.RemoveAll(s => s.Id == site.Id);
                _sites.Add(site);
            }
        }
    }

    public class PermanentContentLinkMap
    {
        public ContentReference ContentReference { get; set; }
    }

    /// <summary>Resolves permanent links ("/link/{id}.aspx") to their content.</summary>
    public static class PermanentLinkMapStore
    {
        public const string LinkPrefix = "/link/";

        public static object Find(UrlBuilder url)
        {
            var path = url.Path;
            int id;
            // This stub reads only a whole-number ID after "/link/" and gives null for anything
            // else, while EPiServer's own permanent links carry the content GUID, as in
            // /link/{guid}.aspx.
            if (!path.StartsWith(LinkPrefix, StringComparison.OrdinalIgnoreCase)
                || !int.TryParse(path.Substring(LinkPrefix.Length).Replace(".aspx", ""), out id))
                return null;
            return new PermanentContentLinkMap { ContentReference = new ContentReference(id) };
        }
    }

    /// <summary>Lets a page's registered client resources be required when the page renders.</summary>
    public abstract class PageClientResourceRegister
    {
        public void RegisterResources(IRequiredClientResourceList requiredResources, HttpContextBase context)
        {
            RegisterResources(requiredResources, context, context.Items[typeof(PageData)] as PageData);
        }

        protected abstract void RegisterResources(IRequiredClientResourceList requiredResources, HttpContextBase context, PageData pageData);
    }
}

namespace EPiServer.Web.Routing
{
    /// <summary>
    /// URLs from the content tree: the names below the root joined by "/" (pages and folders end in "/").
    /// </summary>
    public class UrlResolver
    {
        public string GetUrl(ContentReference contentLink)
        {
            return GetUrl(contentLink, null, null);
        }

        public string GetUrl(ContentReference contentLink, string language, VirtualPathArguments virtualPathArguments)
        {
            var repository = ServiceLocator.Current.GetInstance<IContentRepository>();
            var content = repository.Get<IContent>(contentLink);
            var names = repository.GetAncestors(contentLink).Reverse().Skip(1).Select(c => c.Name).Concat(new[] { content.Name });
            var url = "/" + string.Join("/", names.Select(HttpUtility.UrlPathEncode)) + (content is MediaData ? "" : "/");
            if (virtualPathArguments != null && virtualPathArguments.ContextMode == ContextMode.Edit)
                url += "?epieditmode=true";
            return url;
        }

        /// <summary>The content a URL (site relative or absolute) leads to, or null.</summary>
        public IContent Route(UrlBuilder url)
        {
            var path = HttpUtility.UrlDecode(url.Path).Trim('/');
            var repository = ServiceLocator.Current.GetInstance<IContentRepository>();
            var start = SiteDefinition.Current.StartPage;
            if (ContentReference.IsNullOrEmpty(start))
                return null;
            var content = repository.GetAncestors(start).LastOrDefault() ?? repository.Get<IContent>(start);
            if (path.Length > 0)
            {
                foreach (var name in path.Split('/'))
                {
                    content = repository.GetChildren<IContent>(content.ContentLink).FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
                    if (content == null)
                        return null;
                }
            }
            return content;
        }

        public bool TryToPermanent(string url, out string permanentUrl)
        {
            var content = Route(new UrlBuilder(url));
            // Links are built from the numeric content ID here, unlike EPiServer, which builds
            // permanent links from the content GUID.
            permanentUrl = content == null ? null : PermanentLinkMapStore.LinkPrefix + content.ContentLink.ID + ".aspx";
            return content != null;
        }
    }
}
