/*
 * Checks the attribute scan that registers media picker settings for content type properties, and
 * the deep copy given by Clone. ScannedPage declares three properties: one with a media format and
 * a UI setting, one with the TeltaVio UI hint and a filter, and one with another hint. The test
 * class constructor rescans before each test, since xUnit makes a new instance for every test.
 * Settings are looked up by content type name and property name.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Reflection;
using CymeVan.Core;
using CymeVan.DataAnnotation;
using EPiServer.Core;
using Microsoft.CSharp;
using Xunit;

namespace CymeVan.Tests
{
    public class ScannedPage : PageData
    {
        /// <summary>
        /// Two formats, "Small" and "Large", with cropping hidden in the picker.
        /// </summary>
        [MediaFormat("!Small:@w100;!Large:@w800")]
        [UISetting(HideCropping = true)]
        public virtual ContentReference FormattedMedia { get; set; }

        [UIHint(CymeVan.Web.UIHint.TeltaVioMedia)]
        [MediaFilter("cats")]
        public virtual ContentReference HintedMedia { get; set; }

        /// <summary>
        /// A different UI hint, so the scan must not register this property.
        /// </summary>
        [UIHint("image")]
        public virtual ContentReference OtherImage { get; set; }
    }

    public class MediaPickerSettingTests
    {
        public MediaPickerSettingTests()
        {
            // Runs the scan so that each test finds ScannedPage registered, whatever ran before
            // it.
            Util.UpdateMediaAttributeData();
        }

        /// <summary>Loads an assembly with a type whose base class is in an assembly that can't be found.</summary>
        private static void LoadAnAssemblyWithAMissingDependency()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "elsewhere"));
            var compiler = new CSharpCodeProvider();
            var missing = Path.Combine(folder, "elsewhere", "MissingBase.dll");
            compiler.CompileAssemblyFromSource(new CompilerParameters { OutputAssembly = missing }, "public class MissingBase { }");
            // Optional.dll derives from a class in MissingBase.dll, which sits in a subfolder the
            // loader doesn't probe for Optional.dll. Reading Optional's types therefore fails with
            // a load error, which the scan has to get past.
            var optional = compiler.CompileAssemblyFromSource(new CompilerParameters(new[] { missing }, Path.Combine(folder, "Optional.dll")), "public class Optional : MissingBase { }");
            Assembly.LoadFrom(optional.PathToAssembly);
        }

        [Fact]
        public void TheAttributeScanRegistersPickerPropertiesWithTheirSettings()
        {
            LoadAnAssemblyWithAMissingDependency();
            Util.UpdateMediaAttributeData();
            // The property name is given with a lowercase first letter and still finds
            // FormattedMedia.
            var formatted = MediaPickerSetting.Get("ScannedPage", "formattedMedia");
            var hinted = MediaPickerSetting.Get("ScannedPage", "HintedMedia");

            Assert.Equal(new[] { "Small", "Large" }, System.Array.ConvertAll(formatted.MediaFormat.MediaTemplates, t => t.DisplayName));
            Assert.True(formatted.UISettings.HideCropping);
            // The UI hint alone registers the property, with no formats but with the "cats"
            // filter.
            Assert.Empty(hinted.MediaFormat.MediaTemplates);
            Assert.Equal("cats", ((MediaPickerSetting)hinted.Clone()).MediaFilter.SearchText);
            Assert.Null(MediaPickerSetting.Get("ScannedPage", "OtherImage"));
            Assert.Contains(MediaPickerSetting.PropertySettingCollection, s => s.ContentTypeName == "ScannedPage" && s.PropertyName == "HintedMedia");
        }

        [Fact]
        public void AClonedSettingChangesWithoutChangingTheRegisteredOne()
        {
            var clone = (MediaPickerSetting)MediaPickerSetting.Get("ScannedPage", "FormattedMedia").Clone();

            // Changes the clone's nested template array and UI settings. The registered setting
            // must keep "@w100.jpg" and HideCropping, so Clone must copy these objects and not
            // share them.
            clone.MediaFormat.MediaTemplates[0].AlternativeFormat[0] = "@[crop:1,1,2,2]w100.jpg";
            clone.UISettings.HideCropping = false;

            var registered = MediaPickerSetting.Get("ScannedPage", "FormattedMedia");
            Assert.Equal("@w100.jpg", registered.MediaFormat.MediaTemplates[0].AlternativeFormat[0]);
            Assert.True(registered.UISettings.HideCropping);
            Assert.Contains("\"AlternativeFormat\":[\"@[crop:1,1,2,2]w100.jpg\"]", clone.ToJson());
        }
    }
}
