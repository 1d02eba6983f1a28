using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using EPiServer.Core;
using EPiServer.Shell.Services.Rest;
using CymeVan.Core;

namespace CymeVan.Stores
{
    /// <summary>
    /// Registers the controller as the REST store "qbankconverter", which the editor UI calls to
    /// turn a picked bank asset into EPiServer content.
    /// </summary>
    [RestStore("qbankconverter")]
    public class ConverterStore : RestControllerBase
    {
        private class TemplateItem
        {
            public string BaseTemplate;
            public string Url;
        }

        private struct ConvertedMedia
        {
            public int Id { get; set; }
            public string WidgetId { get; set; }
            public KeyValuePair<string, string>[] PropertyValueList { get; set; }
        }

        /// <summary>
        /// Returns the new or existing content id with its property values, or an error text when
        /// no media could be created. The cropping and useTinyTemplate arguments are not read.
        /// </summary>
        public RestResult Get(string currentContentId, string widgetId, int episerverMediaId, int teltavioMediaId, string pickerTemplatesJson, string cropping, bool useTinyTemplate)
        {
            var contentRef = new ContentReference(currentContentId);

            var serializer = new JavaScriptSerializer();
            // A null or empty template list becomes an empty array, so a picker without templates
            // adds media with no formats.
            var mediaTemplates = string.IsNullOrEmpty(pickerTemplatesJson) ? new TemplateItem[0] : serializer.Deserialize<TemplateItem[]>(pickerTemplatesJson);
            var mediaFormats = mediaTemplates.Select(t => new FormatTemplate(t.BaseTemplate, t.Url)).ToList();
			string accesstoken = null;
			// Each template URL that is not empty overwrites the token, so the token from the last
			// such URL is passed on. If no URL is set, null is passed on.
			for (int i = 0; i < mediaTemplates.Length; i++) {
				if (!string.IsNullOrEmpty(mediaTemplates[i].Url)) {
					accesstoken = GetAccessTokeFromUrl(mediaTemplates[i].Url);
				}
			}

			ContentReference contentLink;
            // An id of 0 means no EPiServer media exists yet. A nonzero id reuses that media, so
            // picking the same asset again makes no duplicate.
            if (episerverMediaId == 0)
                //no episerver media exist, add a new one
                contentLink = MediaManager.AddNewMedia(teltavioMediaId, mediaFormats, contentRef, accesstoken);
            else
                //using the existing episerver media instead of adding a new one when picking many time for the same media
                contentLink = new ContentReference(episerverMediaId);

            //OK
            if (contentLink != ContentReference.EmptyReference)
            {
                Models.IQBankMedia ignored;
                // Only the property value array is needed here, so the media object returned
                // through the out parameter is discarded.
                var data = MediaManager.GetPropertyValueList(contentLink, out ignored);
                var media = new ConvertedMedia
                {
                    Id = contentLink.ID,
                    WidgetId = widgetId,
                    PropertyValueList = data
                };
                return Rest(media);
            }
            //Problem - Show an error message
            var message = string.Format("Error for mediaId {0}: {1}. Templates: {2}{3}Check if all the configuration has been done correctly i Admin mode. Especially check that an Assets folder is choosen in Site settings!",
                teltavioMediaId, contentLink == null ? "No Media! " : "EPiServer Content Id = " + contentLink.ID, 
                mediaFormats.Count == 0 ? "Missing" : string.Join(", ", mediaFormats.Select(p => p.BaseTemplate).ToList()), Environment.NewLine);
            // The error text is returned as a normal REST result, so the client must tell it apart
            // from a ConvertedMedia object by its shape.
            return Rest(message);
        }

        /// <summary>
        /// Splits on both '?' and '&amp;' so the token is found wherever it sits in the query. For
        /// "/m/1.jpg?w=5&amp;access_token=abc", the parts are "/m/1.jpg", "w=5" and
        /// "access_token=abc", which gives "abc". With no such parameter the method returns an
        /// empty string, not null.
        /// </summary>
        private static string GetAccessTokeFromUrl(string mediaUrlWithAccessToken)
        {
            var queryParameters = mediaUrlWithAccessToken.Split('&', '?');

            var accessTokenParameter = queryParameters.Where(p => p.StartsWith("access_token=")).FirstOrDefault();

            if (accessTokenParameter == null)
            {
                return string.Empty;
            }

            var accesstoken = accessTokenParameter.Replace("access_token=", "");
            return accesstoken;

        }
    }
}
