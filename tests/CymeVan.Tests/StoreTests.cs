/*
 * Exercises the add-on's REST stores against the in-process site from TestSite: ConverterStore
 * turning a picked media id and template list into saved content, SettingsStore building picker
 * settings, and MediaStore returning thumbnail URLs. The helpers chain together: PickerTemplates
 * builds the JSON template list, Convert passes it to ConverterStore, Value reads a property of
 * the result data by reflection, and Pick loads the saved TeltaVioMedia by the returned Id. Each
 * test first calls TestSite.Configure, which saves fresh default settings plus that test's change,
 * so settings from an earlier test do not carry over.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;
using CymeVan.Core;
using CymeVan.Models;
using CymeVan.Stores;
using CymeVan.TeltaVioApi;
using EPiServer.Core;
using EPiServer.Shell.Services.Rest;
using Xunit;

namespace CymeVan.Tests
{
    public class StoreTests
    {
        internal static string PickerTemplates(int mediaId, params string[] templates)
        {
            var token = new Api("editor-user", "editor-pass").GetAccessToken().AccessToken;
            return new JavaScriptSerializer().Serialize(templates.Select(t => new { BaseTemplate = t.Replace("[crop:1,2,30,20]", ""), Url = Api.GetMediaUrl(mediaId, t) + "&access_token=" + token }));
        }

        internal static RestResult Convert(int mediaId, params string[] templates)
        {
            // Asks ConverterStore for the start page and "widget1", passing 0 where
            // TheConverterReusesAnExistingMedia passes an existing content id.
            return new ConverterStore().Get(TestSite.StartPage.ID.ToString(), "widget1", 0, mediaId, PickerTemplates(mediaId, templates), null, false);
        }

        internal static object Value(RestResult result, string name)
        {
            // The property is looked up by name on the result data. GetProperty returns null for
            // an unknown name, so a wrong name ends in a NullReferenceException here.
            return result.Data.GetType().GetProperty(name).GetValue(result.Data);
        }

        internal static TeltaVioMedia Pick(int mediaId, params string[] templates)
        {
            // Converts, then loads the content by the Id the converter returned. The cast requires
            // Id to be a boxed int.
            return TestSite.Repository.Get<TeltaVioMedia>(new ContentReference((int)Value(Convert(mediaId, templates), "Id")));
        }

        private static Dictionary<string, object> PickerSettings(string propertyName, string currentMediaId)
        {
            // SettingsStore returns the settings as a JSON string in Data. currentMediaId is null
            // when nothing is picked yet.
            var json = (string)new SettingsStore().Get("widget1", TestSite.StartPage.ID.ToString(), propertyName, currentMediaId, null).Data;
            // DeserializeObject yields Dictionary<string, object> for JSON objects and object[]
            // for arrays, and the casts here and in Formats rely on that.
            return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(json);
        }

        private static string[][] Formats(Dictionary<string, object> settings)
        {
            // Walks pickerSettings.MediaFormat.MediaTemplates and returns each template's
            // AlternativeFormat list as strings, so assertions can compare plain nested arrays.
            var mediaFormat = (Dictionary<string, object>)((Dictionary<string, object>)settings["pickerSettings"])["MediaFormat"];
            return ((object[])mediaFormat["MediaTemplates"]).Cast<Dictionary<string, object>>()
                .Select(t => ((object[])t["AlternativeFormat"]).Cast<string>().ToArray()).ToArray();
        }

        [Fact]
        public void TheConverterCopiesAPickedMediaIntoTheAssetsFolder()
        {
            // An empty change keeps the defaults, including the YearMonth segment format.
            TestSite.Configure(s => { });
            var result = Convert(101, "@w100.jpg", "@w200.jpg");

            var media = TestSite.Repository.Get<TeltaVioMedia>(new ContentReference((int)Value(result, "Id")));
            // With YearMonth segments, the media is expected in a month folder with two digits,
            // inside a year folder under AssetsFolder.
            var month = AssetsManager.GetFolder(AssetsManager.GetFolder(TestSite.AssetsFolder, DateTime.Now.ToString("yyyy")), DateTime.Now.ToString("MM"));
            Assert.Equal(month, media.ParentLink);
            // These values are those expected for media 101 from the service replacement's data
            // folder.
            Assert.Equal("Red square", media.OriginalName);
            Assert.Equal("40x30", media.OriginalSize);
            Assert.True(media.Imagetemplate);
            // Both the binary and the thumbnail must equal the served file byte for byte.
            var served = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "files", "red-square.png"));
            Assert.Equal(served, File.ReadAllBytes(media.BinaryData.FilePath));
            Assert.Equal(served, File.ReadAllBytes(media.Thumbnail.FilePath));
            var properties = media.GetPropertyDataCollection();
            Assert.Equal("A red square", properties.Single(p => p.SystemName == "c_title").Value);
            Assert.Equal("Anna, Bo", properties.Single(p => p.SystemName == "c_person").Value);
            var values = (KeyValuePair<string, string>[])Value(result, "PropertyValueList");
            // The url value is /globalassets/TeltaVio/ followed by the year and month segments and
            // the URL-path-encoded media name.
            Assert.Equal("/globalassets/TeltaVio/" + DateTime.Now.ToString("yyyy/MM/") + HttpUtility.UrlPathEncode(media.Name), values.Single(v => v.Key == "url").Value);
            Assert.Equal("widget1", Value(result, "WidgetId"));
        }

        [Fact]
        public void APickedMediaWhoseNameIsTakenGetsANumberedName()
        {
            // YearMonthDay adds a day folder, so both picks of the same media land in one day
            // folder.
            TestSite.Configure(s => s.SegmentFormat = AssetsManager.MediaFormatYearMonthDay);
            var day = Pick(102, "@w100.jpg").ParentLink;
            // The folder's names are counted before the second pick because other media may
            // already be there. The expected name is "manual (n).pdf" with n that count; for
            // example, with 3 media present it is "manual (3).pdf".
            var names = AssetsManager.GetTeltaVioMediaInFolder(day).Select(m => m.Name).ToList();
            var second = Pick(102, "@w100.jpg");

            Assert.Equal(DateTime.Now.ToString("dd"), TestSite.Repository.Get<ContentFolder>(day).Name);
            Assert.Equal(day, second.ParentLink);
            Assert.Equal(names.Count == 1 ? "manual (1).pdf" : "manual (" + names.Count + ").pdf", second.Name);
            // The numbered name keeps the .pdf extension, and this media is not flagged as an
            // image template.
            Assert.False(second.Imagetemplate);
        }

        [Fact]
        public void WithoutSegmentsTheMediaLandsInTheAssetsFolderItself()
        {
            // An empty segment format creates no year or month folders.
            TestSite.Configure(s => s.SegmentFormat = "");

            Assert.Equal(TestSite.AssetsFolder, Pick(101, "@w100.jpg").ParentLink);
        }

        [Fact]
        public void TheConverterAnswersWithAnErrorMessageWhenTheSiteHasNoAssetsFolder()
        {
            // An empty site settings list leaves the start page's site without an assets folder.
            TestSite.Configure(s => s.SetSiteSettings(new List<TeltaVioSettings.CustomSiteSetting>()));

            // The store reports the failure as a string in Data rather than as a thrown exception.
            var message = (string)new ConverterStore().Get(TestSite.StartPage.ID.ToString(), "widget1", 0, 101, "[{\"BaseTemplate\":\"@w100.jpg\"}]", null, false).Data;

            Assert.StartsWith("Error for mediaId 101: EPiServer Content Id = 0. Templates: @w100.jpg", message);
            Assert.Contains("an Assets folder is choosen", message);
        }

        [Fact]
        public void TheConverterReusesAnExistingMedia()
        {
            TestSite.Configure(s => { });
            var media = Pick(101, "@w100.jpg");

            // Passing an existing content id with no templates must return that same id.
            var result = new ConverterStore().Get(TestSite.StartPage.ID.ToString(), "widget2", media.ContentLink.ID, 101, null, null, false);

            Assert.Equal(media.ContentLink.ID, Value(result, "Id"));
        }

        [Fact]
        public void TheCreatingAndSavingEventsChangeWhatIsSaved()
        {
            TestSite.Configure(s => { });
            // Moves the new media to siteassets, replaces the content object and sets the media id
            // to 102, even though the converter is asked for 101. The assertions below show that
            // these values are the ones saved.
            EventManager.NewIQBankMediaEventHandler creating = e =>
            {
                e.CurrentMediaFolder = TestSite.SiteAssets;
                e.TeltaVioMedia = TestSite.Repository.GetDefault<TeltaVioMedia>(TestSite.SiteAssets);
                e.TeltaVioMediaId = 102;
            };
            // CurrentContentReference is expected to be the start page given to the converter, as
            // the assertion on OriginalName checks.
            EventManager.TeltaVioMediaEventHandler saving = e => e.TeltaVioMedia.OriginalName = "Renamed by " + e.CurrentContentReference.ID;
            EventManager.TeltaVioMediaCreatingEvent += creating;
            EventManager.TeltaVioMediaSavingEvent += saving;
            // The events are static, so the handlers are removed in finally; otherwise they would
            // affect every later test.
            try
            {
                var media = Pick(101, "@w100.jpg");

                Assert.Equal(TestSite.SiteAssets, media.ParentLink);
                Assert.Equal(102, media.TeltaVioMediaId);
                Assert.Equal("Renamed by " + TestSite.StartPage.ID, media.OriginalName);
            }
            finally
            {
                EventManager.TeltaVioMediaCreatingEvent -= creating;
                EventManager.TeltaVioMediaSavingEvent -= saving;
            }
        }

        [Fact]
        public void TheSettingsStoreGivesThePropertysFormatsWithTheCurrentCroppingAndAToken()
        {
            TestSite.Configure(s => { });
            // The crop marker in this template must carry over into every format the settings
            // store returns for the property.
            var cropped = Pick(101, "@[crop:1,2,30,20]w100.jpg");

            // MainMedia has the formats w100, w250 and w400. With the cropped media as current
            // media, each format gains its crop prefix; with null, they come back uncropped.
            var settings = PickerSettings("MainMedia", cropped.ContentLink.ID.ToString());

            Assert.Equal("widget1", settings["widgetId"]);
            Assert.Equal(new[] { new[] { "@[crop:1,2,30,20]w100.jpg" }, new[] { "@[crop:1,2,30,20]w250.jpg" }, new[] { "@[crop:1,2,30,20]w400.jpg" } }, Formats(settings));
            Assert.Equal(cropped.ContentLink.ID, ((Dictionary<string, object>)settings["currentMedia"])["ContentId"]);
            // Only the token's length is checked, not its value.
            Assert.Equal(32, ((string)settings["AccessToken"]).Length);
            Assert.Equal("127.0.0.1", ((Dictionary<string, object>)settings["pickerSettings"])["Host"]);
            Assert.Equal(new[] { new[] { "@w100.jpg" }, new[] { "@w250.jpg" }, new[] { "@w400.jpg" } }, Formats(PickerSettings("MainMedia", null)));
        }

        [Fact]
        public void TheSettingsStoreTakesCustomFormatsFromTheAdminAndTinyMceFormats()
        {
            TestSite.Configure(s =>
            {
                // Formats are separated by ";", and each is a "!" label followed by ":"-separated
                // templates, so "!Small:@w100:@w250" yields ["@w100.jpg", "@w250.jpg"].
                s.TinyBaseFormats = "!Small:@w100:@w250;!Medium:@w200";
                s.RemoveCropping = true;
                // The lookup below asks for "extraMedia" and still expects this StartPage
                // "ExtraMedia" setting's base and alternative format.
                s.SetPropertySettings(new List<TeltaVioSettings.CustomPropertySetting>
                {
                    new TeltaVioSettings.CustomPropertySetting { ContentTypeName = "StartPage", PropertyName = "ExtraMedia", Active = true, Custom = true, BaseFormat = "@w1200", AlternativeFormat1 = "@w600" }
                });
            });

            // "#tinymce" asks for the editor's formats rather than a property's.
            var tiny = PickerSettings("#tinymce", null);

            Assert.Equal(new[] { new[] { "@w1200.jpg", "@w600.jpg" } }, Formats(PickerSettings("extraMedia", null)));
            Assert.Equal(new[] { new[] { "@w100.jpg", "@w250.jpg" }, new[] { "@w200.jpg" } }, Formats(tiny));
            // RemoveCropping surfaces to the picker as UISettings.HideCropping.
            Assert.Equal(true, ((Dictionary<string, object>)((Dictionary<string, object>)tiny["pickerSettings"])["UISettings"])["HideCropping"]);
        }

        [Fact]
        public void TheMediaStoreGivesTheThumbnailUrl()
        {
            TestSite.Configure(s => s.SegmentFormat = "");
            var media = Pick(101, "@w100.jpg");

            // Without segments, the thumbnail URL is the media URL with /thumbnail appended.
            // Content id 0 gives an empty Url.
            var result = new MediaStore().Get("widget1", media.ContentLink.ID);

            Assert.Equal("/globalassets/TeltaVio/" + HttpUtility.UrlPathEncode(media.Name) + "/thumbnail", Value(result, "Url"));
            Assert.Equal("", Value(new MediaStore().Get("widget1", 0), "Url"));
        }
    }
}
