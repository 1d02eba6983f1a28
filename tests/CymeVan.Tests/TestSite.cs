/*
 * Builds the site the stores run against, once per test process, in the static constructor. It
 * starts the TeltaVio service replacement on a free loopback port and publishes a tree of Root
 * holding Start, globalassets (with TeltaVio) and siteassets. It then saves a site definition over
 * that tree, saves default settings and initializes the add-on module. Tests later call Configure
 * to replace the saved settings with defaults plus their own changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using CymeVan.Initialization;
using CymeVan.Models;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAccess;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;
using EPiServer.Web;

namespace CymeVan.Tests
{
    /// <summary>
    /// The site the tests run in: a content tree with a start page and assets folders, one site definition,
    /// the TeltaVio service replacement started in this process, and the add-on's module initialized.
    /// </summary>
    public static class TestSite
    {
        /// <summary>
        /// Static field initializers run before the static constructor body, so Repository and
        /// Module are ready when it saves content and initializes the module.
        /// </summary>
        public static readonly IContentRepository Repository = ServiceLocator.Current.GetInstance<IContentRepository>();
        public static readonly ContentReference StartPage;
        public static readonly ContentReference GlobalAssets;
        public static readonly ContentReference SiteAssets;
        public static readonly ContentReference AssetsFolder;
        /// <summary>
        /// A new id each run; Configure ties the site settings to it.
        /// </summary>
        public static readonly Guid SiteId = Guid.NewGuid();
        public static readonly string ServiceUrl;
        public static readonly Exception ModuleStartError;

        static TestSite()
        {
            var port = FreePort();
            // The service replacement serves from the data folder beside the test binaries, and
            // ServiceUrl points at its api/ path on the same port.
            new TeltaVioService.TeltaVioService(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));
            ServiceUrl = string.Format("http://127.0.0.1:{0}/api/", port);

            // Root gets an empty parent. The returned references feed the site definition and the
            // site settings.
            var root = Save(new ContentFolder { Name = "Root" }, ContentReference.EmptyReference);
            StartPage = Save(new Example.StartPage { Name = "Start" }, root);
            GlobalAssets = Save(new ContentFolder { Name = "globalassets" }, root);
            SiteAssets = Save(new ContentFolder { Name = "siteassets" }, root);
            AssetsFolder = Save(new ContentFolder { Name = "TeltaVio" }, GlobalAssets);
            ServiceLocator.Current.GetInstance<SiteDefinitionRepository>().Save(new SiteDefinition
            {
                Id = SiteId, Name = "Test site", SiteUrl = new Uri("http://localhost/"),
                StartPage = StartPage, GlobalAssetsRoot = GlobalAssets, SiteAssetsRoot = SiteAssets
            });
            // Settings are saved before Module.Initialize runs, so any settings it reads already
            // exist.
            Configure(s => { });

            // Outside a hosted web application the module's VirtualPathProvider can't be registered
            // (InvalidOperationException) and Initialize stops there, before it hooks PublishedContent:
            // the test site hooks the module's handler itself.
            try
            {
                Module.Initialize(new InitializationEngine());
            }
            catch (InvalidOperationException e)
            {
                // Keeping the error stops the static constructor from throwing, which would make
                // every use of TestSite fail with TypeInitializationException.
                ModuleStartError = e;
            }
            HookModule();
        }

        public static readonly TeltaVioInitializationModule Module = new TeltaVioInitializationModule();

        /// <summary>
        /// Binds the module's private Instance_PublishedContent to the Module instance and
        /// subscribes it to PublishedContent. Each call adds another subscription.
        /// </summary>
        public static void HookModule()
        {
            var handler = typeof(TeltaVioInitializationModule).GetMethod("Instance_PublishedContent", BindingFlags.Instance | BindingFlags.NonPublic);
            DataFactory.Instance.PublishedContent += (EventHandler<ContentEventArgs>)Delegate.CreateDelegate(typeof(EventHandler<ContentEventArgs>), Module, handler);
        }

        /// <summary>Saves new settings pointing at the service replacement, changed by the test.</summary>
        public static TeltaVioSettings Configure(Action<TeltaVioSettings> change)
        {
            // Each call starts from fresh defaults. The UI URL is the service URL without "api/".
            var settings = new TeltaVioSettings
            {
                ServiceUrl = ServiceUrl, UiUrl = ServiceUrl.Replace("api/", ""),
                ServiceUsername = "service-user", ServicePassword = "service-pass",
                Username = "editor-user", Password = "editor-pass", ClientId = "test-client",
                SegmentFormat = "YearMonth"
            };
            // Links SiteId and the start page to AssetsFolder, which the converter needs in order
            // to place media.
            settings.SetSiteSettings(new List<TeltaVioSettings.CustomSiteSetting>
            {
                new TeltaVioSettings.CustomSiteSetting { SiteId = SiteId, StartPage = StartPage, Name = "Test site", AssetsFolderId = AssetsFolder.ID, DefaultVideoTemplateId = 7, DefaultViewPath = "http://cdn.example/video/" }
            });
            // The change runs after all defaults are set, so it can override any of them,
            // including the site settings list.
            change(settings);
            TeltaVioSettings.Save(settings);
            return settings;
        }

        public static ContentReference Save(IContent content, ContentReference parent)
        {
            content.ParentLink = parent;
            // Publishes under the given parent and returns the saved content's reference.
            return Repository.Save(content, SaveAction.Publish);
        }

        private static int FreePort()
        {
            // Port 0 lets the system choose a free port. The listener stops at once so the service
            // can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
