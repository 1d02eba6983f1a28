/*
 * Builds, in one GET, the JSON settings object that the media picker widget starts from. It first
 * resolves the current media id, falling back to the media URL when the id is empty. It then loads
 * the media and the picker settings for the property, and writes the media's cropping into the
 * picker's alternative format templates. It adds the language texts, view styles, per-type tiny
 * templates, which custom properties are visible and, when credentials are configured, a fresh
 * bank access token. The JSON is assembled by string formatting, so every value inserted without
 * quotes must already be valid JSON.
 */
using System;
using System.Linq;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using EPiServer;
using EPiServer.Core;
using EPiServer.Framework.Blobs;
using EPiServer.ServiceLocation;
using EPiServer.Shell.Services.Rest;
using EPiServer.Web;
using EPiServer.Web.Routing;
using log4net;
using CymeVan.Core;
using CymeVan.TeltaVioApi;
using CymeVan.Models;

namespace CymeVan.Stores
{
    [RestStore("qbanksettingsstore")]
    public class SettingsStore : RestControllerBase
    {
        public RestResult Get(string widgetId, string currentContentId, string propertyName, string currentMediaId, string currentMediaUrl)
        {
            // This runs only when the id is empty and a URL is present. If the URL cannot be
            // turned into a permanent link, the id stays empty and is passed on as is.
            if (string.IsNullOrEmpty(currentMediaId) && !string.IsNullOrEmpty(currentMediaUrl))
            {
                //In search & navigation mode, currentMediaId may be empty
                //Try to detect by the URL using external ref id
                var urlResolver = ServiceLocator.Current.GetInstance<UrlResolver>();
                string externalRefUrl;
                if (urlResolver.TryToPermanent(currentMediaUrl, out externalRefUrl))
                {
                    // The permanent URL is looked up in the link map store. Only a content link
                    // map yields a content id, and any other map type leaves the id unchanged.
                    var originalLinkMap = PermanentLinkMapStore.Find(new UrlBuilder(externalRefUrl)) as PermanentContentLinkMap;
                    if (originalLinkMap != null)
                        currentMediaId = originalLinkMap.ContentReference.ID.ToString();
                }
            }

            //Info about current media
            var currentMedia = MediaManager.GetMediaInformation(currentMediaId);

            //Info about pickersettings, templates etc
            var mediaPickerSetting = MediaManager.GetMediaPickerSetting(currentContentId, propertyName);

            //Replace cropping in template
            var croppingAsTemplate = currentMedia.CroppingAsTemplate();
            // Templates are rewritten only when the current media has cropping. Without cropping
            // the picker settings stay as loaded.
            if (!string.IsNullOrEmpty(croppingAsTemplate))
            {
                for (int i = 0; i < mediaPickerSetting.MediaFormat.MediaTemplates.Length; i++)
                {
                    var templateSettings = mediaPickerSetting.MediaFormat.MediaTemplates[i];
                    for (int j = 0; j < templateSettings.AlternativeFormat.Length; j++)
                    {
                        var formatTemplate = templateSettings.AlternativeFormat[j];
                        var formatTemplateToUse = formatTemplate;
                        // Only templates starting with "@" that don't already contain "[crop" get
                        // the cropping, inserted right after the "@". For example, cropping text C
                        // and template "@T" become "@CT". Templates that already contain "[crop"
                        // keep their own cropping.
                        if (!formatTemplate.Contains("[crop") && formatTemplate.StartsWith("@"))
                        {
                            //Crop parameter is given in qbankmedia.xml
                            //Add cropping information if array like [Full JPG] is not used
                            formatTemplateToUse = string.Format("@{0}{1}", croppingAsTemplate,
                                formatTemplate.Substring(1));
                        }
                        // Writes back into the settings object in place, so the serialized
                        // pickerSettings below carry the cropped templates.
                        templateSettings.AlternativeFormat[j] = formatTemplateToUse;
                    }
                }
            }

            var languageDic = MediaManager.GetLanguageDictionary();
            var viewTemplates = MediaManager.GetViewStyles();

            TeltaVioApi.Model.TokenResponse token = null;
            // A token is fetched only when both username and service URL are set. Otherwise
            // AccessToken is written as an empty string.
            if (!string.IsNullOrEmpty(TeltaVioSettings.CurrentTeltaVioSettings.Username) && !string.IsNullOrEmpty(TeltaVioSettings.CurrentTeltaVioSettings.ServiceUrl))
            {
                var qBankapi = new TeltaVioApi.Api(TeltaVioSettings.CurrentTeltaVioSettings.Username, TeltaVioSettings.CurrentTeltaVioSettings.Password);
                token = qBankapi.GetAccessToken();
            }


            // ------------- Tiny Templates -----------
            var serializer = new JavaScriptSerializer();
            // Each tiny template is serialized on its own so that it can be spliced into the
            // hand-built viewTemplates object.
            var imageTiny = serializer.Serialize(MediaManager.GetTinyTemplate(MediaManager.MediaType.Image));
            var videoTiny = serializer.Serialize(MediaManager.GetTinyTemplate(MediaManager.MediaType.Video));
            var documentTiny = serializer.Serialize(MediaManager.GetTinyTemplate(MediaManager.MediaType.Document));

            var viewTemplatesJson = "{ \"viewTemplateImage\":" + imageTiny + ", \"viewTemplateVideo\":" + videoTiny + ", \"viewTemplateDocument\":" + documentTiny + "}";
            // bool.ToString gives "True" or "False", so it is lowercased to make valid JSON
            // literals. A property counts as visible when its configured name is not empty.
            var visibleProperties = "{ \"showProperty1\":" + (!string.IsNullOrEmpty(TeltaVioSettings.CurrentTeltaVioSettings.PropertyName1)).ToString().ToLower() + ", \"showProperty2\":" + (!string.IsNullOrEmpty(TeltaVioSettings.CurrentTeltaVioSettings.PropertyName2)).ToString().ToLower() + ", \"showProperty3\":" + (!string.IsNullOrEmpty(TeltaVioSettings.CurrentTeltaVioSettings.PropertyName3)).ToString().ToLower() + " }";
            // Doubled braces give literal braces in string.Format. Only AccessToken is quoted
            // here, so every other argument must already be a JSON value.
            var json = string.Format("{{ \"widgetId\": {0}, \"currentMedia\": {1}, \"pickerSettings\": {2}, \"AccessToken\": \"{3}\", \"languageDictionary\":{4}, \"viewStyles\":{5}, \"viewTemplates\":{6}, \"teltavioCustomProperties\":{7} }}",
                ToJsonValue(serializer, widgetId),
                currentMedia.ToJson(),
                mediaPickerSetting.ToJson(),
                token == null ? "" : token.AccessToken,
                languageDic,
                viewTemplates,
                viewTemplatesJson,
                visibleProperties);
            return Rest(json);
        }

        /// <summary>
        /// Keeps a value that already parses as JSON as that JSON, and quotes anything else as a
        /// JSON string. For example, "42" stays 42, while abc becomes "abc". Input that fails to
        /// parse throws one of the two caught exceptions and falls back to string serialization.
        /// </summary>
        private static string ToJsonValue(JavaScriptSerializer serializer, string value)
        {
            if (value == null)
                return "null";
            try
            {
                return serializer.Serialize(serializer.DeserializeObject(value));
            }
            catch (ArgumentException)
            {
                return serializer.Serialize(value);
            }
            catch (InvalidOperationException)
            {
                return serializer.Serialize(value);
            }
        }

    }

}
