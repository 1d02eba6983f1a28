/*
 * Runs at site startup after the EPiServer InitializationModule. It registers media picker
 * settings from attributes, adds the shared partial-view locations, and registers TeltaVioVPP as a
 * virtual path provider. It then subscribes to PublishedContent, and whenever published content is
 * IQBankMedia with a saved ID and update retries left, it queues that media in UpdateManager.
 * Uninitialize removes the handler that Initialize attached.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.Web;
using log4net;
using CymeVan.Core;
using CymeVan.Models;
using CymeVan.VPP;
using System.Web.Hosting;

namespace CymeVan.Initialization
{
    [ModuleDependency(typeof(InitializationModule))]
    [InitializableModule]
    public class TeltaVioInitializationModule : IInitializableModule
    {
        private static ILog _log = LogManager.GetLogger(typeof(TeltaVioInitializationModule));
        private IContentLoader contentLoader = DataFactory.Instance;

        #region IInitializableModule Members

        public void Initialize(InitializationEngine context)
        {
            Util.UpdateMediaAttributeData();
            TeltaVioViewEngine.AddDisplayTemplateLocation();
            _log.Info("Registering the TeltaVioVPP");
            HostingEnvironment.RegisterVirtualPathProvider(new TeltaVioVPP());
            // When content is published, queue TeltaVio media that still has update retries left
            DataFactory.Instance.PublishedContent += Instance_PublishedContent;
            
        }

        /// <summary>
        /// e.Content may be missing or may not be ContentData. In that case the item is loaded by
        /// its ContentLink.
        /// </summary>
        void Instance_PublishedContent(object sender, ContentEventArgs e)
        {
            
            try
            {
                ContentData contentdata = e.Content as ContentData;
                if (contentdata == null)
                {
                    contentdata = contentLoader.Get<ContentData>(e.ContentLink);
                }
                if (contentdata != null)
                {
                    IQBankMedia teltavioMedia = contentdata as IQBankMedia;
                    if (teltavioMedia != null)
                    {
                        // An ID of 0 means the media has no stored content link, so it is skipped.
                        if (teltavioMedia.ContentLink.ID != 0 && teltavioMedia.UpdateRetryLeft > 0)
                        {
                            _log.InfoFormat("Adding media {0} to queue", teltavioMedia.ContentLink.ID);
                            UpdateManager.AddToQueue(teltavioMedia);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                _log.Error(string.Format("Media {0} could not be queued for update", e.ContentLink.ID), ex);
            }
        }

        public void Preload(string[] parameters)
        {
        }

        public void Uninitialize(InitializationEngine context)
        {
            // Detaching the handler pairs with the += in Initialize, so the module is not kept
            // referenced by the event after shutdown.
            DataFactory.Instance.PublishedContent -= Instance_PublishedContent;
            
        }

        #endregion
    }
}
