// The example site that installs the add-on: its page type, its content, the start page's template
// and the edit save that sets a picker property of the start page.
using System;
using System.ComponentModel.DataAnnotations;
using System.Configuration;
using System.Linq;
using System.Web;
using System.Web.UI;
using CymeVan.DataAnnotation;
using CymeVan.Web;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAccess;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.Framework.Web.Resources;
using EPiServer.ServiceLocation;
using EPiServer.Web;

namespace Example
{
    public class StartPage : PageData
    {
        /// <summary>
        /// Written in the syntax MediaManager.GetMediaFormat reads: three entries split by ';',
        /// each with a display name after '!' and a size after '@'.
        /// </summary>
        [UIHint(CymeVan.Web.UIHint.TeltaVioMedia)]
        [MediaFormat("!Small:@w100;!Medium:@w250;!Large:@w400")]
        public virtual ContentReference MainMedia { get; set; }

        [UIHint(CymeVan.Web.UIHint.TeltaVioMedia)]
        public virtual ContentReference ExtraMedia { get; set; }
    }

    /// <summary>The site's content: a start page, global and site assets with a media folder, and the site definition.</summary>
    [InitializableModule]
    public class ExampleSiteContent : IInitializableModule
    {
        public void Initialize(InitializationEngine context)
        {
            // The site's content is made once; a later start keeps it
            if (ServiceLocator.Current.GetInstance<SiteDefinitionRepository>().List().Any())
                return;
            var repository = ServiceLocator.Current.GetInstance<IContentRepository>();
            // The root folder has no parent; the asset roots and the start page all sit under it.
            var root = repository.Save(new ContentFolder { Name = "Root", ParentLink = ContentReference.EmptyReference }, SaveAction.Publish);
            var globalAssets = repository.Save(new ContentFolder { Name = "globalassets", ParentLink = root }, SaveAction.Publish);
            var siteAssets = repository.Save(new ContentFolder { Name = "siteassets", ParentLink = root }, SaveAction.Publish);
            repository.Save(new ContentFolder { Name = "Media", ParentLink = globalAssets }, SaveAction.Publish);
            // The start page is saved inside this initializer, so it exists before StartPage
            // refers to it; the SiteUrl app setting must be present, since new Uri throws on null.
            ServiceLocator.Current.GetInstance<SiteDefinitionRepository>().Save(new SiteDefinition
            {
                Id = new Guid("6c0b8a51-5d7e-4f0e-9a53-2f6a3c1d9e10"), Name = "Example site",
                SiteUrl = new Uri(ConfigurationManager.AppSettings["SiteUrl"]),
                StartPage = repository.Save(new StartPage { Name = "Start", ParentLink = root }, SaveAction.Publish),
                GlobalAssetsRoot = globalAssets, SiteAssetsRoot = siteAssets
            });
        }

        public void Uninitialize(InitializationEngine context)
        {
        }

        public void Preload(string[] parameters)
        {
        }
    }

    /// <summary>The start page's template: the required client resources and the values of the picked media.</summary>
    public class StartPageTemplate : Page
    {
        protected StartPage CurrentPage
        {
            // Reads the current page from the typeof(PageData) key of Context.Items; the cast
            // throws when that item is not a StartPage and yields null when it is missing.
            get { return (StartPage)Context.Items[typeof(PageData)]; }
        }

        protected string RequiredClientResources()
        {
            var resources = new RequiredClientResourceList();
            // Dynamic assemblies are skipped because GetExportedTypes throws on them. Each marked
            // type must derive from PageClientResourceRegister and have a public parameterless
            // constructor, or CreateInstance or the cast throws.
            foreach (var type in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && !a.GlobalAssemblyCache).SelectMany(a => a.GetExportedTypes())
                .Where(t => t.IsDefined(typeof(ClientResourceRegisterAttribute), false)))
                ((PageClientResourceRegister)Activator.CreateInstance(type)).RegisterResources(resources, new HttpContextWrapper(Context));
            return resources.Render();
        }

        protected IHtmlString MediaValue(string mediaPropertyName)
        {
            return HttpHelper.Property(CurrentPage.MainMedia, mediaPropertyName);
        }
    }

    /// <summary>The edit save: sets a picker property of the start page to a content id and publishes the page.</summary>
    public class EditSave : Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            var repository = ServiceLocator.Current.GetInstance<IContentRepository>();
            // Loaded content is read-only, so the change goes to a writable clone.
            var page = (StartPage)repository.Get<StartPage>(SiteDefinition.Current.StartPage).CreateWritableClone();
            // "property" must name a public ContentReference property of StartPage; for an unknown
            // name GetProperty returns null and this line throws.
            typeof(StartPage).GetProperty(Request["property"]).SetValue(page, new ContentReference(Request["contentId"]));
            repository.Save(page, SaveAction.Publish);
            // HTML-encoded because the echoed values come straight from the request.
            Response.Write(HttpUtility.HtmlEncode("Saved " + page.Name + "." + Request["property"] + " = " + Request["contentId"]));
        }
    }
}
