// Stand-in for EPiServer CMS (the host program, not served by any registry here): the content repository,
// an in-memory content tree, and the other types of the EPiServer namespace.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using EPiServer.Core;
using EPiServer.DataAccess;
using EPiServer.Framework.Cache;
using EPiServer.Security;

namespace EPiServer
{
    public interface IContentLoader
    {
        T Get<T>(ContentReference contentLink) where T : IContentData;
        IEnumerable<T> GetChildren<T>(ContentReference contentLink) where T : IContentData;
        IEnumerable<IContent> GetAncestors(ContentReference contentLink);
        IEnumerable<ContentReference> GetDescendents(ContentReference contentLink);
    }

    public interface IContentRepository : IContentLoader
    {
        T GetDefault<T>(ContentReference parentLink) where T : IContentData;
        ContentReference Save(IContent content, SaveAction action);
        ContentReference Save(IContent content, SaveAction action, AccessLevel access);
        void Delete(ContentReference contentLink, bool forceDelete, AccessLevel access);
    }

    /// <summary>The content tree, kept in memory. Saving with Publish raises PublishedContent.</summary>
    public class DataFactory : IContentRepository
    {
        private static readonly DataFactory _instance = new DataFactory();
        /// <summary>
        /// Keyed by ID alone: WorkID is ignored, so every version of an item maps to the one saved
        /// object, while EPiServer keeps versions apart.
        /// </summary>
        private readonly Dictionary<int, IContent> _contents = new Dictionary<int, IContent>();
        private int _lastId;

        public static DataFactory Instance { get { return _instance; } }

        public event EventHandler<ContentEventArgs> PublishedContent;

        public T Get<T>(ContentReference contentLink) where T : IContentData
        {
            IContent content;
            lock (_contents)
            {
                if (ContentReference.IsNullOrEmpty(contentLink) || !_contents.TryGetValue(contentLink.ID, out content))
                    throw new ContentNotFoundException(contentLink ?? ContentReference.EmptyReference);
            }
            if (!(content is T))
                throw new TypeMismatchException(contentLink, content.GetType(), typeof(T));
            return (T)content;
        }

        public IEnumerable<T> GetChildren<T>(ContentReference contentLink) where T : IContentData
        {
            lock (_contents)
            {
                return _contents.Values.Where(c => c.ParentLink.ID == contentLink.ID).OfType<T>().ToList();
            }
        }

        public IEnumerable<IContent> GetAncestors(ContentReference contentLink)
        {
            var ancestors = new List<IContent>();
            lock (_contents)
            {
                IContent content;
                var parent = _contents.TryGetValue(contentLink.ID, out content) ? content.ParentLink : null;
                while (!ContentReference.IsNullOrEmpty(parent) && _contents.TryGetValue(parent.ID, out content))
                {
                    ancestors.Add(content);
                    parent = content.ParentLink;
                }
            }
            return ancestors;
        }

        public IEnumerable<ContentReference> GetDescendents(ContentReference contentLink)
        {
            var descendents = new List<ContentReference>();
            foreach (var child in GetChildren<IContent>(contentLink))
            {
                descendents.Add(child.ContentLink);
                descendents.AddRange(GetDescendents(child.ContentLink));
            }
            return descendents;
        }

        public T GetDefault<T>(ContentReference parentLink) where T : IContentData
        {
            var content = Activator.CreateInstance<T>();
            ((IContent)content).ParentLink = parentLink;
            return content;
        }

        public ContentReference Save(IContent content, SaveAction action)
        {
            return Save(content, action, AccessLevel.Edit);
        }

        /// <summary>
        /// The access level is ignored and no rights are checked here; EPiServer checks the current
        /// user's rights unless AccessLevel.NoAccess is passed.
        /// </summary>
        public ContentReference Save(IContent content, SaveAction action, AccessLevel access)
        {
            lock (_contents)
            {
                if (ContentReference.IsNullOrEmpty(content.ContentLink))
                    content.ContentLink = new ContentReference(++_lastId);
                _contents[content.ContentLink.ID] = content;
            }
            if (action == SaveAction.Publish && PublishedContent != null)
                PublishedContent(this, new ContentEventArgs(content.ContentLink, content));
            return content.ContentLink;
        }

        /// <summary>
        /// forceDelete and access are ignored: the item and its whole subtree go at once, without
        /// the reference or rights checks EPiServer makes.
        /// </summary>
        public void Delete(ContentReference contentLink, bool forceDelete, AccessLevel access)
        {
            var removed = GetDescendents(contentLink).Concat(new[] { contentLink }).ToList();
            lock (_contents)
            {
                foreach (var link in removed)
                    _contents.Remove(link.ID);
            }
        }
    }

    /// <summary>A URL with its parts.</summary>
    public class UrlBuilder
    {
        private readonly Uri _uri;

        public UrlBuilder(string url)
        {
            _uri = new Uri(new Uri("http://localhost/"), url);
        }

        public string Path { get { return _uri.AbsolutePath; } }
    }

    public static class CacheManager
    {
        public static object Get(string key)
        {
            return MemoryCache.Default.Get(key);
        }

        public static void Insert(string key, object value, CacheEvictionPolicy evictionPolicy)
        {
            var policy = new CacheItemPolicy();
            if (evictionPolicy.TimeoutType == CacheTimeoutType.Sliding)
                policy.SlidingExpiration = evictionPolicy.Expiration;
            else
                policy.AbsoluteExpiration = DateTimeOffset.Now.Add(evictionPolicy.Expiration);
            MemoryCache.Default.Set(key, value, policy);
        }
    }

    /// <summary>A WebForms page of the edit and admin user interface.</summary>
    public class EditPage : System.Web.UI.Page
    {
        public static string ResolveUrlFromUI(string path)
        {
            return EPiServer.Configuration.Settings.Instance.UIUrl + path;
        }
    }
}
