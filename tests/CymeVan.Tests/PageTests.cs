/*
 * Drives the hosted example site's admin page, menu page and pages through HostedSite, as a
 * browser would. Pages are fetched, their forms are posted back with changed fields or a clicked
 * button, and the results are read from the returned HTML with regular expressions. Every test
 * shares one hosted site and its stored settings, so many of them first call SaveSettings to point
 * the accounts at TestSite.ServiceUrl. PickedMedia creates media through the site's converter
 * store for the tests that need one.
 */
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace CymeVan.Tests
{
    /// <summary>The admin page, the menu page and the example site's pages, hosted as the site runs them.</summary>
    public class PageTests
    {
        private const string AdminPage = "/EPiServer/CymeVan/TeltaVioPlugIn.aspx";

        private static HostedSite Site { get { return HostedSite.Site; } }

        private static string Field(string html, string id)
        {
            // Matches the first input whose name ends with the id. If there is no such input, the
            // result is null. If the input has no value attribute, the result is "", because the
            // failed inner match gives an empty group.
            var match = Regex.Match(html, "<input [^>]*name=\"[^\"]*" + Regex.Escape(id) + "\"[^>]*>");
            var value = Regex.Match(match.Value, " value=\"([^\"]*)\"");
            return match.Success ? System.Web.HttpUtility.HtmlDecode(value.Groups[1].Value) : null;
        }

        /// <summary>Saves the service and editor accounts pointing at the service replacement, with a "TeltaVio" folder in global assets.</summary>
        internal static string SaveSettings(Dictionary<string, string> more = null)
        {
            var page = Site.Request(AdminPage, null);
            var changes = new Dictionary<string, string>
            {
                { "tbTeltaVioUserName", "editor-user" }, { "tbTeltaVioPassword", "editor-pass" },
                { "tbTeltaVioU", "service-user" }, { "tbTeltaVioP", "service-pass" }, { "tbTeltaVioClientId", "site-client" },
                { "tbServiceUrl", TestSite.ServiceUrl }, { "tbUiUrl", TestSite.ServiceUrl.Replace("api/", "") },
                { "ddMediaSegment", "YearMonth" }, { "tbPropertyName1", "c_title" }, { "tbPropertyLabel1", "Title" }
            };
            // The folder list offers an "ADDTO_n" entry for adding a folder to global assets. It
            // is selected only when present, so later saves reuse the folder that the first save
            // created.
            var addFolder = Regex.Match(page, "value=\"(ADDTO_\\d+)\">\\[Add media folder to Global Assets\\]");
            if (addFolder.Success)
                changes["ddAssetsFolders"] = addFolder.Groups[1].Value;
            // Extra changes override the defaults above.
            foreach (var change in more ?? new Dictionary<string, string>())
                changes[change.Key] = change.Value;
            return Site.PostBack(AdminPage, page, changes, button: "btnSaveSettings");
        }

        [Fact]
        public void StartRegistersTheModulesPartsInTheHost()
        {
            var shell = Site.Request("/", null);

            Assert.Contains("<a href=\"/EPiServer/CymeVan/TeltaVioMenuItem.aspx\">TeltaVio</a>", shell);
            Assert.Contains("<a href=\"/EPiServer/CymeVan/TeltaVioPlugIn.aspx\">TeltaVio</a>", shell);
            Assert.Contains("TeltaVio: update media", shell);
            Assert.Contains("Plugin button cymevanbtn: Insert TeltaVio media", shell);
            // The shell lists what the module registered at start: the menu and plugin links, the
            // update job, the TinyMCE button and the picker's editor for StartPage.MainMedia.
            Assert.Contains("StartPage.MainMedia: teltavio.editors.TeltaVioMediaPicker", shell);
            Assert.StartsWith("var teltavioSizeSettings = ", Site.Request("/Util/teltavio/js/TeltaVioResponsiveLightData.js", null));
        }

        [Fact]
        public void SaveKeepsTheSettingsAndSchedulesTheUpdateJob()
        {
            var page = Site.Request(AdminPage, null);
            // Checking the box fires its auto-postback, which must bring out the site width
            // fields.
            page = Site.PostBack(AdminPage, page, new Dictionary<string, string> { { "cbResponsiveLightActive", "on" } }, eventTarget: "cbResponsiveLightActive");
            Assert.NotNull(Field(page, "tbSiteWidth1"));

            SaveSettings(new Dictionary<string, string> { { "cbResponsiveLightActive", "on" }, { "tbSiteWidth1", "640" }, { "tbSiteWidth2", "320" }, { "tbDefaultViewPath", "http://cdn.example/video/" } });

            var reloaded = Site.Request(AdminPage, null);
            Assert.Equal(TestSite.ServiceUrl, Field(reloaded, "tbServiceUrl"));
            Assert.Equal("service-user", Field(reloaded, "tbTeltaVioU"));
            Assert.Equal("site-client", Field(reloaded, "tbTeltaVioClientId"));
            Assert.Equal("c_title", Field(reloaded, "tbPropertyName1"));
            Assert.Equal("http://cdn.example/video/", Field(reloaded, "tbDefaultViewPath"));
            // The widths are saved in the order 640, 320 but come back sorted, and the data file
            // joins them in that order.
            Assert.Equal(new[] { "320", "640" }, new[] { Field(reloaded, "tbSiteWidth1"), Field(reloaded, "tbSiteWidth2") });
            Assert.Matches("<option selected=\"selected\" value=\"\\d+\"> TeltaVio</option>", reloaded);
            Assert.Matches("<option selected=\"selected\" value=\"YearMonth\">", reloaded);
            Assert.Contains("TeltaVio: update media: enabled", Site.Request("/", null));
            Assert.Equal("var teltavioSizeSettings = '320_640';", Site.Request("/Util/teltavio/js/TeltaVioResponsiveLightData.js", null));
        }

        [Fact]
        public void ClearSettingsDeletesThemAndASiteWithoutAssetsFolderIsWarnedAbout()
        {
            SaveSettings();

            // The user name "clear_settings" tells the save to delete the stored settings.
            Site.PostBack(AdminPage, Site.Request(AdminPage, null), new Dictionary<string, string> { { "tbTeltaVioUserName", "clear_settings" } }, button: "btnSaveSettings");
            var cleared = Site.Request(AdminPage, null);
            // Saving the cleared form again, with no assets folder selected, must bring up the
            // warning.
            var warned = Site.PostBack(AdminPage, cleared, new Dictionary<string, string>(), button: "btnSaveSettings");

            Assert.Equal("", Field(cleared, "tbServiceUrl"));
            Assert.DoesNotMatch("<option selected=\"selected\" value=\"\\d+\">", cleared);
            Assert.Contains("A site has no assets folder for TeltaVio media", warned);
            // A full save selects the add-folder entry again, so no warning appears.
            Assert.DoesNotContain("A site has no assets folder for TeltaVio media", SaveSettings());
        }

        [Fact]
        public void TheCustomCheckBoxOpensAPropertysFormatsWhichThePickerThenGets()
        {
            SaveSettings();
            var page = Site.Request(AdminPage, null);
            // Finds the repeater row for StartPage.ExtraMedia and keeps its "ctlNN" part, so the
            // row's own fields can be addressed.
            var itemId = Regex.Match(page, "repProperties\\$(ctl\\d+)\\$tbContentTypeName\" [^>]*value=\"StartPage\" />\\s*<input [^>]*value=\"ExtraMedia\"").Groups[1].Value;
            Assert.Null(Field(page, itemId + "$tbBaseFormat"));

            // Checking the row's custom box posts back and brings out an empty base format field.
            page = Site.PostBack(AdminPage, page, new Dictionary<string, string> { { itemId + "$cbCustom", "on" } }, eventTarget: itemId + "$cbCustom");
            Assert.Equal("", Field(page, itemId + "$tbBaseFormat"));
            Site.PostBack(AdminPage, page, new Dictionary<string, string> { { itemId + "$tbBaseFormat", "@w1200" }, { itemId + "$tbFormat1", "@w600" } }, button: "btnSaveSettings");

            Assert.Equal("@w1200", Field(Site.Request(AdminPage, null), itemId + "$tbBaseFormat"));
            var pickerSettings = Site.Request("/stores/qbanksettingsstore/?widgetId=w&currentContentId=5&propertyName=ExtraMedia", null);
            // The store's JSON is embedded as an escaped string, hence the backslashes. The saved
            // formats come back with ".jpg" appended.
            Assert.Contains("\\\"AlternativeFormat\\\":[\\\"@w1200.jpg\\\",\\\"@w600.jpg\\\"]", pickerSettings);
        }

        [Fact]
        public void DemoDataFillsTheForm()
        {
            var page = Site.PostBack(AdminPage, Site.Request(AdminPage, null), new Dictionary<string, string>(), button: "btnFillWithDemoData");

            Assert.Equal("demo-user", Field(page, "tbTeltaVioUserName"));
            Assert.Equal("http://demo-service.example/api/", Field(page, "tbServiceUrl"));
            Assert.Equal("3", Field(page, "tbDeploymentSiteId"));
            Assert.Equal("evaluation", Field(page, "tbEvaluationClick"));

            Site.PostBack(AdminPage, page, new Dictionary<string, string>(), button: "btnSaveSettings");
            var template = Regex.Match(Site.Request(AdminPage, null), "name=\"[^\"]*tbTinyTemplateImage\"[^>]*>\\s*(.*?)</textarea>", RegexOptions.Singleline).Groups[1].Value;
            // The saved template is HTML-encoded inside the textarea, so it is decoded before
            // comparing.
            Assert.StartsWith("<div class=\"qbankmediawrapper\">", System.Web.HttpUtility.HtmlDecode(template));
        }

        [Fact]
        public void TheTinyMceButtonPutsTheToolAfterMedia()
        {
            Site.PostBack(AdminPage, Site.Request(AdminPage, null), new Dictionary<string, string>(), button: "btnAddTeltaVioToolToTiny");
            // Clicking twice must still leave a single cymevanbtn after media in the toolbar.
            Site.PostBack(AdminPage, Site.Request(AdminPage, null), new Dictionary<string, string>(), button: "btnAddTeltaVioToolToTiny");

            Assert.Contains("<li>Toolbar: bold italic | bullist numlist | link unlink image media cymevanbtn | code</li>", Site.Request("/", null));
        }

        [Fact]
        public void PrepareForUninstallListsTheMediaAndDeletesThemOnlyWhenConfirmed()
        {
            SaveSettings();
            var picked = PickedMedia(101);

            var listed = Site.PostBack(AdminPage, Site.Request(AdminPage, null), new Dictionary<string, string>(), button: "btnPrepareForUninstall");
            // With "delete" in place of "DODELETE", the media are only listed again, not deleted.
            var unconfirmed = Site.PostBack(AdminPage, listed, new Dictionary<string, string> { { "cbDoDelete", "on" }, { "tbConfirmDelete", "delete" } }, button: "btnPrepareForUninstall");
            var deleted = Site.PostBack(AdminPage, unconfirmed, new Dictionary<string, string> { { "cbDoDelete", "on" }, { "tbConfirmDelete", "DODELETE" } }, button: "btnPrepareForUninstall");

            Assert.Contains("These TeltaVio media would be deleted:", listed);
            Assert.Contains("(" + picked + ")", listed);
            Assert.Contains("These TeltaVio media would be deleted:", unconfirmed);
            Assert.Contains("These TeltaVio media were deleted:", deleted);
            Assert.Contains("(" + picked + ") - DELETED", deleted);
            // After deletion, the media no longer appears in the list.
            Assert.DoesNotContain("(" + picked + ")", Site.PostBack(AdminPage, Site.Request(AdminPage, null), new Dictionary<string, string>(), button: "btnPrepareForUninstall"));
        }

        [Fact]
        public void TheMenuPageSignsInToTeltaVioAndLinksToTheAccountSettings()
        {
            SaveSettings();

            var page = Site.Request("/EPiServer/CymeVan/TeltaVioMenuItem.aspx", null);

            var link = Regex.Match(page, "id=\"accountsettings\" href=\"([^\"]+)\"").Groups[1].Value;
            Assert.Contains("href=\"" + TestSite.ServiceUrl.Replace("api/", "") + "\"", page);
            // The account settings link goes to the service with an access token, and fetching it
            // must answer for the editor account saved above.
            Assert.StartsWith(TestSite.ServiceUrl + "accounts/settings.json?access_token=", link);
            Assert.Contains("\"username\":\"editor-user\"", new WebClient().DownloadString(link));
        }

        /// <summary>Picks a media through the site's qbankconverter store, as the picker does.</summary>
        internal static string PickedMedia(int mediaId, params string[] templates)
        {
            // With no templates given, the single template "@w100.jpg" is used.
            var json = StoreTests.PickerTemplates(mediaId, templates.Length == 0 ? new[] { "@w100.jpg" } : templates);
            var converted = Site.Request("/stores/qbankconverter/?currentContentId=5&widgetId=w&episerverMediaId=0&teltavioMediaId=" + mediaId
                + "&pickerTemplatesJson=" + System.Web.HttpUtility.UrlEncode(json) + "&cropping=&useTinyTemplate=false", null);
            // Returns the new content's id from the converter's JSON, or "" when no Id is found.
            return Regex.Match(converted, "\"Id\":(\\d+)").Groups[1].Value;
        }

        [Fact]
        public void TheStartPageShowsTheScriptsAndThePickedMediaSavedOnIt()
        {
            SaveSettings(new Dictionary<string, string> { { "cbResponsiveLightActive", "on" } });
            var id = PickedMedia(101, "@w100.jpg", "@w250.jpg");

            // Saves the picked media to the start page's MainMedia through the example site's save
            // page.
            Assert.StartsWith("Saved Start.MainMedia = " + id, Site.Request("/EditSave.aspx?property=MainMedia&contentId=" + id, null));
            var start = Site.Request("/Start/", null);
            var thumbnail = Regex.Match(Site.Request("/stores/qbankmediastore/?widgetId=w&id=" + id, null), "\"Url\":\"([^\"]+)\"").Groups[1].Value;

            Assert.Contains("<script src=\"/Util/teltavio/js/TeltaVioResponsiveLightData.js\"></script>", start);
            Assert.Contains("<p>Title: A red square</p>", start);
            // With the YearMonth segment chosen in SaveSettings, the file lives under a year and
            // month folder.
            Assert.Matches("<p>URL: /globalassets/TeltaVio/\\d{4}/\\d\\d/red-square[^<]*.png</p>", start);
            Assert.StartsWith("/globalassets/TeltaVio/", thumbnail);
            // A PNG file starts with a signature that contains the letters "PNG", so this shows
            // that real image bytes are served.
            Assert.Contains("PNG", Site.Request(thumbnail, null));
        }
    }
}
