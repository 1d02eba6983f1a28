/*
 * Exercises the module after its start runs against the in-process TestSite. It covers which
 * settings are registered, how picked media are queued and completed by UpdateMediaJob, retry
 * scheduling, the completeness check, responsive-light client resources and the property helper.
 * Most tests start with TestSite.Configure, and those that depend on the queue clear
 * UpdateManager.MediaUpdateQueue before and after use, because the queue is static and shared
 * across tests. StoreTests.Pick is the shared way to create a TeltaVioMedia as the picker would.
 */
using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using CymeVan.Core;
using CymeVan.Initialization;
using CymeVan.Models;
using CymeVan.ScheduledJobs;
using CymeVan.VPP;
using CymeVan.Web;
using EPiServer.Core;
using EPiServer.DataAccess;
using EPiServer.Framework.Web.Resources;
using Xunit;

namespace CymeVan.Tests
{
    public class JobTests
    {
        private static byte[] Served(string fileName)
        {
            // Reads a file from the data/files folder under the test output folder. Tests compare
            // a downloaded blob to it byte for byte.
            return File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "files", fileName));
        }

        [Fact]
        public void StartRegistersThePickerPropertiesAndTheDisplayTemplateLocation()
        {
            var formats = MediaPickerSetting.Get("StartPage", "MainMedia").MediaFormat.MediaTemplates;
            var partialFormats = ViewEngines.Engines.OfType<BuildManagerViewEngine>().SelectMany(e => e.PartialViewLocationFormats);

            Assert.Equal(new[] { "Small", "Medium", "Large" }, formats.Select(f => f.DisplayName));
            Assert.NotNull(MediaPickerSetting.Get("StartPage", "ExtraMedia"));
            Assert.Contains("~/EPiServer/cymevan/Views/Shared/{0}.cshtml", partialFormats);
            // The module start is expected to have recorded an InvalidOperationException rather
            // than thrown one, while the registrations above still took effect.
            Assert.IsType<InvalidOperationException>(TestSite.ModuleStartError);
            Assert.True(new TeltaVioVPP().FileExists("/util/Editor/tinymce/plugins/cymevan/editor_plugin.js"));
        }

        [Fact]
        public void AnImagePickedWithSeveralFormatsIsQueuedAndUpdatedByTheJob()
        {
            TestSite.Configure(s => { });
            UpdateManager.MediaUpdateQueue.Clear();
            var media = StoreTests.Pick(101, "@w100.jpg", "@w250.jpg", "@w400.jpg");

            // Picking three templates leaves three retries, and publishing the media puts it on
            // the queue.
            Assert.Equal(3, media.UpdateRetryLeft);
            Assert.Equal(new[] { media.ContentLink.ID }, UpdateManager.MediaUpdateQueue.Select(m => m.ContentId));

            var message = UpdateMediaJob.Execute();

            var updated = TestSite.Repository.Get<TeltaVioMedia>(media.ContentLink);
            Assert.Equal("Media with the following id:s were correctly updated: " + media.ContentLink.ID + ". 0 items  or more are waiting. ", message);
            // The job downloads each format's file, so both format blobs must hold the served
            // image's bytes.
            Assert.Equal(Served("red-square.png"), File.ReadAllBytes(updated.Format1.FilePath));
            Assert.Equal(Served("red-square.png"), File.ReadAllBytes(updated.Format2.FilePath));
            Assert.Equal(0, updated.UpdateRetryLeft);
            Assert.False(updated.MediaUpdateProblem);
            Assert.Empty(UpdateManager.MediaUpdateQueue);
        }

        [Fact]
        public void UninitializeUnhooksTheQueueingOfPublishedMedia()
        {
            TestSite.Configure(s => { });
            UpdateManager.MediaUpdateQueue.Clear();
            // Uninitialize is called on the live module. The finally block hooks it back so that
            // later tests still see published media queued.
            TestSite.Module.Uninitialize(new EPiServer.Framework.Initialization.InitializationEngine());
            try
            {
                StoreTests.Pick(101, "@w100.jpg", "@w250.jpg");

                Assert.Empty(UpdateManager.MediaUpdateQueue);
            }
            finally
            {
                // Restores the publish hook whatever the assertions did.
                TestSite.HookModule();
            }
        }

        [Fact]
        public void AVideoGetsItsExternalSourceFromTheDefaultVideoTemplatesDeployedFile()
        {
            TestSite.Configure(s => { });
            var video = StoreTests.Pick(103, "@w100.jpg");

            Assert.True(video.Videotemplate);
            Assert.Equal("http://cdn.example/video/intro-web.mp4", video.ExternalSource);
            Assert.Equal(Served("intro-thumb.png"), File.ReadAllBytes(video.Thumbnail.FilePath));
            Assert.Equal(0, video.UpdateRetryLeft);
        }

        [Fact]
        public void IncompleteMediaGetRetriesAndRetryTimesByType()
        {
            // Every custom site setting is given default video template 99. With that template the
            // video's source isn't resolved, so the media stays incomplete.
            TestSite.Configure(s => s.SetSiteSettings(s.GetCustomSiteSettings().Select(c => { c.DefaultVideoTemplateId = 99; return c; }).ToList()));
            var before = DateTime.Now;
            var video = StoreTests.Pick(103, "@w100.jpg");
            // Takes the item off the shared queue so a later job run doesn't try to complete it.
            UpdateManager.MediaUpdateQueue.RemoveAll(m => m.ContentId == video.ContentLink.ID);

            Assert.Null(video.ExternalSource);
            Assert.Equal(5, video.UpdateRetryLeft);
            Assert.InRange(video.UpdateRetryTime, before.AddMinutes(1), DateTime.Now.AddMinutes(1));
            var t = new DateTime(2026, 1, 1);
            // A fixed t keeps the values exact. For a video, retries left 5, 4, 3, 2, 1 and 0 give
            // t plus 1 minute, 15 minutes, 1 hour, 5 hours and 30 days, and then
            // PropertyDate.MaxValue, meaning no further retry.
            Assert.Equal(new[] { t.AddMinutes(1), t.AddMinutes(15), t.AddHours(1), t.AddHours(5), t.AddDays(30), PropertyDate.MaxValue },
                new[] { 5, 4, 3, 2, 1, 0 }.Select(left => MediaManager.GetUpdateRetryTime(MediaManager.MediaType.Video, t, left)));
            // An image has its own schedule: 3 retries left gives t itself, 2 gives 5 minutes
            // later, 1 gives 30 minutes later, and 0 gives PropertyDate.MaxValue.
            Assert.Equal(new[] { t, t.AddMinutes(5), t.AddMinutes(30), PropertyDate.MaxValue },
                new[] { 3, 2, 1, 0 }.Select(left => MediaManager.GetUpdateRetryTime(MediaManager.MediaType.Image, t, left)));
        }

        [Fact]
        public void AMediaWhoseRetryTimeHasNotComeWaitsInTheQueue()
        {
            TestSite.Configure(s => { });
            var media = TestSite.Repository.GetDefault<TeltaVioMedia>(TestSite.AssetsFolder);
            media.Name = "waiting.png";
            media.Imagetemplate = true;
            media.UpdateRetryLeft = 2;
            // A retry time five minutes ahead means the job must pass this item over.
            media.UpdateRetryTime = DateTime.Now.AddMinutes(5);
            TestSite.Repository.Save(media, SaveAction.Publish);
            System.Collections.Generic.List<UpdateManager.MediaItem> ok, waiting, failed;

            // The item comes back in the waiting list and stays on the queue. Its thumbnail is
            // still null, showing that nothing was downloaded.
            UpdateManager.UpdateItemsInQueue(5, out ok, out waiting, out failed);

            Assert.Contains(waiting, m => m.ContentId == media.ContentLink.ID);
            Assert.Contains(UpdateManager.MediaUpdateQueue, m => m.ContentId == media.ContentLink.ID);
            Assert.Null(TestSite.Repository.Get<TeltaVioMedia>(media.ContentLink).Thumbnail);
            UpdateManager.MediaUpdateQueue.Clear();
        }

        [Fact]
        public void WithAnEmptyQueueTheJobParsesExistingMediaIntoTheQueue()
        {
            TestSite.Configure(s => { });
            UpdateManager.MediaUpdateQueue.Clear();
            var media = TestSite.Repository.GetDefault<TeltaVioMedia>(AssetsManager.AddFolder(TestSite.AssetsFolder, "parsed"));
            media.Name = "unfinished.png";
            media.Imagetemplate = true;
            media.SetMediaFormats(new[] { new FormatTemplate("@w100.jpg", null), new FormatTemplate("@w200.jpg", null) }.ToList());
            // Saved without publishing, so the publish hook doesn't queue it. With the queue
            // empty, the job parses existing media and queues it from there.
            TestSite.Repository.Save(media, SaveAction.None);

            var message = UpdateMediaJob.Execute();

            Assert.StartsWith("No media was updated! Media was parsed.", message);
            Assert.Contains(UpdateManager.MediaUpdateQueue, m => m.ContentId == media.ContentLink.ID);
            Assert.True(UpdateManager.ExistingMediaParsed);
            UpdateManager.MediaUpdateQueue.Clear();
        }

        [Fact]
        public void IsAllMediaUpdatedNeedsTheThumbnailAndWhatTheMediaTypeHas()
        {
            var blob = new EPiServer.Framework.Blobs.Blob(new Uri("epi.fx.blob://default/a/b.png"), "b.png");
            var document = new TeltaVioMedia { Thumbnail = blob };
            var video = new TeltaVioMedia { Videotemplate = true, Thumbnail = blob };
            var image = new TeltaVioMedia { Imagetemplate = true, Thumbnail = blob, BinaryData = blob };
            image.SetMediaFormats(new[] { new FormatTemplate("@w100.jpg", null), new FormatTemplate("@w200.jpg", null) }.ToList());

            // A media with neither template flag needs only its thumbnail, while one with nothing
            // set isn't complete.
            Assert.True(document.IsAllMediaUpdated());
            Assert.False(new TeltaVioMedia().IsAllMediaUpdated());
            // A video also needs an external source.
            Assert.False(video.IsAllMediaUpdated());
            video.ExternalSource = "http://cdn.example/video.mp4";
            Assert.True(video.IsAllMediaUpdated());
            // This image has two formats and already has its binary data, so it is complete only
            // once Format1 is set as well.
            Assert.False(image.IsAllMediaUpdated());
            image.Format1 = blob;
            Assert.True(image.IsAllMediaUpdated());
        }

        [Fact]
        public void TheResponsiveLightScriptsComeFromTheSizeSettingsWhenActive()
        {
            var list = new RequiredClientResourceList();
            var context = new HttpContextWrapper(new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(TextWriter.Null)));
            // With responsive light active, the two site sizes are written into the generated data
            // file joined by '_', in the order 320_640.
            TestSite.Configure(s => { s.SiteSize1 = 320; s.SiteSize2 = 640; s.ResponsiveLightActive = true; });

            new ClientResourceRegister().RegisterResources(list, context);

            Assert.Equal("var teltavioSizeSettings = '320_640';", new StreamReader(new TeltaVioVPP().GetFile(TeltaVioVPP.ResponsiveLightJsFileName).Open()).ReadToEnd());
            Assert.Equal("<script src=\"/Util/teltavio/js/TeltaVioResponsiveLightData.js\"></script>" + Environment.NewLine
                + "<script src=\"/Util/teltavio/js/TeltaVioResponsiveLight-1.0.js\"></script>", list.Render());
            // This configuration doesn't turn responsive light on, so the data file holds null and
            // no scripts are registered.
            TestSite.Configure(s => { s.SiteSize1 = 320; s.BaseOnPropertySizes = true; });
            var inactive = new RequiredClientResourceList();
            new ClientResourceRegister().RegisterResources(inactive, context);
            Assert.Equal("var teltavioSizeSettings = null;", new StreamReader(new TeltaVioVPP().GetFile(TeltaVioVPP.ResponsiveLightJsFileName).Open()).ReadToEnd());
            Assert.Equal("", inactive.Render());
        }

        [Fact]
        public void HttpHelperGivesAMediasPropertyValues()
        {
            TestSite.Configure(s => s.PropertyName1 = "c_title");
            var media = StoreTests.Pick(101, "@w100.jpg");

            // With PropertyName1 set to c_title, the key "qbankproperty1" gives the media's title.
            // A multi-valued property such as c_person comes back joined with ", ".
            Assert.Equal("A red square", HttpHelper.PropertyValue(media.ContentLink, "qbankproperty1"));
            Assert.Equal("Anna, Bo", HttpHelper.PropertyValue(media.ContentLink, "c_person"));
            Assert.Equal(HttpUtility.HtmlEncode(media.Name), HttpHelper.Property(media.ContentLink, "medianame").ToHtmlString());
            // An unknown property name or an empty content reference gives an empty string rather
            // than an exception.
            Assert.Equal(string.Empty, HttpHelper.PropertyValue(media.ContentLink, "unknown"));
            Assert.Equal(string.Empty, HttpHelper.PropertyValue(ContentReference.EmptyReference, "medianame"));
        }
    }
}
