/*
 * Checks how media format strings, download templates and cropping are read and written back,
 * calling the parsing code directly. Some cases first call TestSite.Configure so that template
 * names and media URLs resolve through the configured site. Test parallelization is turned off for
 * the whole assembly, because these tests and the others share static state: site settings, the
 * update queue and the thread's culture.
 */
using System.Globalization;
using System.Threading;
using CymeVan.Core;
using CymeVan.Core.Picker;
using CymeVan.TeltaVioApi;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CymeVan.Tests
{
    public class FormatRulesTests
    {
        [Fact]
        public void GetMediaFormatReadsNameTitleIdSizeAndWidthParts()
        {
            // The assertions show the format string's rules. Parts are split on ';'. In a part,
            // '¤' marks the name and '!' marks the display name. An '@' template gets ".jpg"
            // appended, while a '#' part is kept as it stands. The bare part " 250" becomes the
            // width template "@w250h10000.jpg", with the name "Format2" and a display name built
            // from its position and template.
            var format = MediaManager.GetMediaFormat("¤Small:!Small image:@w100:#12; 250");

            Assert.Equal(2, format.MediaTemplates.Length);
            var small = format.MediaTemplates[0];
            Assert.Equal("Small", small.Name);
            Assert.Equal("Small image", small.DisplayName);
            Assert.Equal(new[] { "@w100.jpg", "#12" }, small.AlternativeFormat);
            var second = format.MediaTemplates[1];
            Assert.Equal("Format2", second.Name);
            Assert.Equal("Format 2 (@w250h10000.jpg)", second.DisplayName);
            Assert.Equal(new[] { "@w250h10000.jpg" }, second.AlternativeFormat);
        }

        [Fact]
        public void GetMediaFormatLooksTemplateNamesUpInTeltaVio()
        {
            TestSite.Configure(s => { });

            // The part "web" has no prefix, so it is taken as a template name. The configured site
            // resolves it to id 5, which then serves as both the alternative format and part of
            // the generated display name.
            var format = MediaManager.GetMediaFormat("web:Unknown template");

            Assert.Equal(new[] { "5" }, format.MediaTemplates[0].AlternativeFormat);
            Assert.Equal("Format 1 (id=5)", format.MediaTemplates[0].DisplayName);
        }

        [Fact]
        public void FormatTemplateTakesTheDownloadTemplateFromAnAtTemplateInTheUrl()
        {
            // The download template comes from the URL's template query value. This keeps the crop
            // prefix that the base template lacks, and the access_token parameter after it doesn't
            // end up in the result.
            var cropped = new FormatTemplate("@w100.jpg", "http://host/api/v1/media/5/download?template=@[crop:1,2,30,40]w100.jpg&access_token=abc");
            var named = new FormatTemplate("12", "http://host/api/v1/media/5/download?template=12");

            Assert.Equal("@w100.jpg", cropped.BaseTemplate);
            Assert.Equal("@[crop:1,2,30,40]w100.jpg", cropped.DownloadTemplate);
            Assert.Equal("12", named.DownloadTemplate);
            TestSite.Configure(s => { });
            // A URL built by Api.GetMediaUrl must carry the template through unchanged, so that
            // reading it back gives the same cropped template.
            Assert.Equal("@[crop:1,2,30,40]w100.jpg", new FormatTemplate("@w100.jpg", Api.GetMediaUrl(5, "@[crop:1,2,30,40]w100.jpg")).DownloadTemplate);
        }

        [Fact]
        public void CroppingIsReadFromATemplateAndWrittenBackAsOne()
        {
            // Cropping is parsed from "[crop:x,y,w,h]" in a template. Here X is 1.5 and H is 40,
            // and a template without that block gives an empty cropping template.
            var information = new MediaInformation { Cropping = new CroppingSettings("@[crop:1.5,2,30,40]w100.jpg") };
            var uncropped = new MediaInformation { Cropping = new CroppingSettings("@w100.jpg") };

            Assert.Equal(1.5f, information.Cropping.X);
            Assert.Equal(40f, information.Cropping.H);
            Assert.Equal("[crop:1.5,2,30,40]", information.CroppingAsTemplate());
            Assert.Equal(string.Empty, uncropped.CroppingAsTemplate());
            var culture = Thread.CurrentThread.CurrentCulture;
            // Under sv-SE the decimal separator is a comma. This case checks that both the
            // template and the JSON still write 1.5 with a point.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("sv-SE");
            try
            {
                var commaCulture = new MediaInformation { Cropping = new CroppingSettings("@[crop:1.5,2,30,40]w100.jpg") };
                Assert.Equal("[crop:1.5,2,30,40]", commaCulture.CroppingAsTemplate());
                Assert.Contains("\"Crop\": { \"x\": 1.5, \"y\": 2,", commaCulture.ToJson());
            }
            finally
            {
                // Restores the culture so that tests run after this one in the same thread aren't
                // affected.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
