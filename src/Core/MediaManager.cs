/*
 * Bridges TeltaVio media and EPiServer content. It builds picker settings and TinyMCE templates
 * for the editor, downloads a media item's files from the TeltaVio service into blobs, saves them
 * as published TeltaVioMedia content, and later retries downloads of formats that were missing.
 * AddNewMedia creates the content item with its thumbnail and main file and schedules retries
 * through GetRetryCount and GetUpdateRetryTime. UpdateMedia is then called per item until all
 * formats exist or the retries run out. Every download goes through MediaToBlob and
 * GetMediaStream, and a static template cache and a static event manager are shared by all calls.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;
using EPiServer;
using EPiServer.Core;
using EPiServer.Data;
using EPiServer.Data.Entity;
using EPiServer.Web;
using EPiServer.Web.Routing;
using EPiServer.Security;
using EPiServer.DataAccess;
using EPiServer.ServiceLocation;
using EPiServer.Framework;
using EPiServer.Framework.Blobs;
using EPiServer.Framework.Localization;
using log4net;
using CymeVan.Models;
using CymeVan.TeltaVioApi.Model;
using CymeVan.Core.Picker;
using System.Security.Principal;
using System.Collections;

namespace CymeVan.Core
{
    /// <summary>
    /// The main logic class for updating and maintaining the Teltavio Media and how
    /// it´s read and translated in the TeltaVio Picker. 
    /// </summary>
    public class MediaManager
    {
        #region Public enums

        /// <summary>
        /// Defines some different media types that are used.
        /// </summary>
        public enum MediaType { Unknown = 0, Image = 1, Video = 2, Document = 3 };

        public enum UpdateNeed { None, Update, FullReload };

        #endregion

        #region Public constants

        /// <summary>
        /// Default image markup used when no image template is configured. Tokens in braces are
        /// placeholders: {translate:key,fallback} is resolved by GetTinyTemplate, and names such as
        /// {url}, {alttext}, {title} and {qbankproperty1} match keys returned by
        /// GetPropertyValueList.
        /// </summary>
        public const string DefaultViewTemplateImage = @"<div class=""qbankmediawrapper"">
    <img src=""{url}"" alt=""{alttext}"" class=""qbankmedia qbankimage {mediastyle} {metadataclass}"" title=""{title}"" />
    <hr />
    <p>{translate:/teltavio/exampledata/akey,""Detta visas för att nyckeln inte gick att hitta.""}</p>
    <p class=""qbankproperty1"">{qbankproperty1}</p>
    <hr />
</div>";

        /// <summary>
        /// Iframe markup for video that embeds {externalsource} directly.
        /// </summary>
        public const string DefaultViewTemplateVideoAlternative = @"<div class=""qbankmediawrapper"">
    <iframe width=""320"" height=""240"" src=""{externalsource}"" class=""qbankmedia qbankimage {metadataclass}"">         
    </iframe>
</div>";

        /// <summary>
        /// Default video markup. It plays {externalsource}, the deployed file path set in
        /// AddNewMedia, and builds the poster address from {siteurl}, {url} and a fixed thumbnail
        /// path, so it needs both the site root and the media URL from GetPropertyValueList.
        /// </summary>
        public const string DefaultViewTemplateVideo = @"<div class=""qbankmediawrapper"">
    <video width=""320"" 
      src=""{externalsource}?epieditmode=False""      
      class=""qbankmedia qbankvideo {metadataclass}""
      controls=""controls""
      preload=""metadata""
      poster=""{siteurl}{url}/thumbnail/?epieditmode=False""
    >
    </video>
</div>";

        /// <summary>
        /// Document link markup, with the media name as the link text.
        /// </summary>
        public const string DefaultViewTemplateDocument = @"<a  href=""{url}"" class=""qbankmedia qbankdocument""  title=""{title}"" alt=""{alttext}"">{medianame}</a>";

        /// <summary>
        /// Minutes a fetched template list stays valid before GetTemplateId or GetTemplateName
        /// reloads it from the service.
        /// </summary>
        private const int TemplatesFlushTimeInMinutes = 10;

        #endregion

        #region Private variables

        private static ILog _log = LogManager.GetLogger(typeof(MediaManager));
        /// <summary>
        /// Expiry of the template cache. Because it starts at MinValue, the first lookup always
        /// loads the list.
        /// </summary>
        private static DateTime _templatesFlushTime = DateTime.MinValue;
        /// <summary>
        /// Template list shared by all callers and both lookup methods. It is null until the first
        /// lookup fills it.
        /// </summary>
        private static List<Template> _templates;
        /// <summary>
        /// Single event source for the whole class. Handlers receive the args objects, and in
        /// AddNewMedia the values they leave in the args replace the method's own.
        /// </summary>
        private static EventManager _eventManager = new EventManager();

        #endregion

        #region Private constants

        /// <summary>
        /// Compared with the lower-cased text before the first ':' of a token, so {Translate:...}
        /// also counts as a translate token.
        /// </summary>
        private const string TranslatePattern = @"{translate";
        /// <summary>
        /// Matches one brace token. Only '{' is excluded, so a match runs from a '{' to the last
        /// '}' before the next '{'.
        /// </summary>
        private const string TeltaVioVariableRegExp = @"{([^{]+)}";
        /// <summary>
        /// Also the base of the retry counts in GetRetryCount: 3 for images and documents, 5 for
        /// video and 2 otherwise.
        /// </summary>
        private const int CreationTimeOut = 3; //in seconds
        private const int HeightToForceUseOfWidth = 10000;
        /// <summary>
        /// Extension added to those width-only format specifications.
        /// </summary>
        private const string DefaultExtension = "jpg";

        #endregion

        /// <summary>
        /// Will get information about the current media.
        /// </summary>
        /// <param name="mediaId">The content id of the current media</param>
        /// <returns>The MediaInformation that is needed to create the URL to fetch 
        /// additional media when the original is cropped.</returns>
        public static MediaInformation GetMediaInformation(string mediaId)
        {
            // Starts with zero ids. An empty id therefore still yields a result with OriginalMedia
            // and ContentId 0 and no cropping.
            MediaInformation mediaInformation = new MediaInformation()
            {
                OriginalMedia = 0,
                ContentId = 0
            };
            if (!String.IsNullOrEmpty(mediaId))
            {
                // Parses the id string. If it parses to an empty reference, nothing is loaded and
                // the zero result is kept.
                ContentReference contentReference = new ContentReference(mediaId);
                if (!ContentReference.IsNullOrEmpty(contentReference))
                {
                    IContentRepository contentRepository = ServiceLocator.Current.GetInstance<IContentRepository>();
                    // No catch here, so a failed load of the item ends the method with an
                    // exception instead of returning the zero result.
                    IQBankMedia teltavioMedia = contentRepository.Get<IQBankMedia>(contentReference);
                    List<FormatTemplate> formatTemplates = teltavioMedia.GetMediaFormats();
                    int originalWitdh = 0;
                    // OriginalSize has the form WIDTHxHEIGHT and only the width is used; for
                    // example, 1920x1080 gives 1920. A value without 'x' or with a non-numeric
                    // width leaves 0.
                    if (!string.IsNullOrEmpty(teltavioMedia.OriginalSize) && teltavioMedia.OriginalSize.Contains('x'))
                    {
                        string[] dimensions = teltavioMedia.OriginalSize.Split('x');
                        int.TryParse(dimensions[0], out originalWitdh);
                    }
                    // Cropping is built from the download template of the first format, which is
                    // the base format. A media item with no formats gets cropping built from an
                    // empty template.
                    mediaInformation.Cropping = new CroppingSettings((formatTemplates != null && formatTemplates.Count > 0) ? formatTemplates[0].DownloadTemplate
                         : string.Empty);
                    mediaInformation.OriginalMedia = teltavioMedia.TeltaVioMediaId;
                    mediaInformation.ContentId = teltavioMedia.ContentLink.ID;
                    mediaInformation.OriginalMediaWidth = originalWitdh;
                }
            }
            // Raised even when nothing was loaded, so handlers also see the zero result.
            _eventManager.OnMediaInformationEvent(new TeltaVioEventArgs()
            {
                MediaInformation = mediaInformation
            });
            return mediaInformation;
        }
       

        /// <summary>
        /// Returns all the settings for the media picker from the site settings. 
        /// </summary>
        /// <param name="currentContentId">The current content id of the page, also include the version no.</param>
        /// <param name="propertyName">If not setup this is not included into the result.</param>
        /// <returns>The settings for the picker.</returns>
        public static MediaPickerSetting GetMediaPickerSetting(string currentContentId, string propertyName)
        {
            // Builds the setting in layers: the stored setting for the content type and property,
            // then the host from the service URL, then property-specific formats, then the site's
            // folder filter. Finally the setting is passed to event handlers.
            MediaPickerSetting setting;
            string contentTypeName = null;
            // An empty reference skips the content lookup and leaves contentTypeName null. That
            // also skips the property-specific step further down.
            ContentReference contentReference = new ContentReference(currentContentId);
            if(!ContentReference.IsNullOrEmpty(contentReference))
            {
                IContentRepository contentRepository = ServiceLocator.Current.GetInstance<IContentRepository>();
                ContentData content = contentRepository.Get<ContentData>(contentReference);
                PageData page = content as PageData;
                BlockData block = content as BlockData;
                if (page != null)
                {
                    // Pages are keyed by their page type name.
                    contentTypeName = page.PageTypeName;
                } else if(block != null)
                {
                    // Blocks are keyed by the name of the instance's base type rather than its own
                    // runtime type. Other content leaves the name null, so MediaPickerSetting.Get
                    // is called with null.
                    contentTypeName = block.GetType().BaseType.Name;
                }
                // Cloned so the PageUrl, host and formats set below change a copy, not the object
                // Get returned. When no stored setting exists, a default one is used.
                setting = MediaPickerSetting.Get(contentTypeName, propertyName);
                if (setting != null)
                    setting = (MediaPickerSetting)setting.Clone();
                else
                    setting = new MediaPickerSetting();
                // The picker receives the URL of the content being edited.
                setting.PageUrl = AssetsManager.GetUrl(contentReference);
            } else
            {
                setting = new MediaPickerSetting();
                setting.PageUrl = string.Empty;
            }

            // Without a configured service URL, the picker gets no host.
            if (String.IsNullOrEmpty(TeltaVioSettings.CurrentTeltaVioSettings.ServiceUrl))
            {
                setting.Host = null;
            }
            else
            {
                // The host is followed by the path segments that come before the first api/
                // segment. For example, segments /, a/, b/, api/, v1/ give the path a/b/ and the
                // Host host/a/b. Segment 0 is the root /, so the loop starts at 1. A URL with no
                // api/ segment keeps all of its path, and an invalid URL makes the Uri constructor
                // throw.
                Uri serviceUrl = new Uri(TeltaVioSettings.CurrentTeltaVioSettings.ServiceUrl);
                string path = "";
                for (int i = 1; i < serviceUrl.Segments.Count(); i++)
                {
                    if (serviceUrl.Segments[i].Equals("api/",StringComparison.InvariantCultureIgnoreCase))
                    {
                        break;
                    } else
                    {
                        path += serviceUrl.Segments[i];
                    }
                }
                setting.Host = serviceUrl.Host + 
                    (string.Empty.Equals(path) ? string.Empty : '/' + path.TrimEnd('/'));
            }
            
            //If we are getting for a specific round, check if we have more settings
            if (!String.IsNullOrEmpty(contentTypeName) &&
                !String.IsNullOrEmpty(propertyName))
            {
                // #tinymce is a reserved property name for the rich-text editor. Its formats come
                // from TinyBaseFormats, and the RemoveCropping setting hides cropping for it.
                if (propertyName.Equals("#tinymce"))
                {
                    setting.MediaFormat = GetMediaFormat(TeltaVioSettings.CurrentTeltaVioSettings.TinyBaseFormats);
                    if (TeltaVioSettings.CurrentTeltaVioSettings.RemoveCropping)
                    {
                        // UISettings is created when absent so the flag has somewhere to go.
                        if (setting.UISettings == null) setting.UISettings = new UISettings();
                        setting.UISettings.HideCropping = true;
                    }
                }
                else
                {
                    // For other properties, the first active custom setting that matches both the
                    // content type and the property name, ignoring case, can override the formats.
                    List<TeltaVioSettings.CustomPropertySetting> customPropertySettings = TeltaVioSettings.CurrentTeltaVioSettings.GetCustomPropertySettings();
                    TeltaVioSettings.CustomPropertySetting customPropertySetting = customPropertySettings.Where(
                        c => c.Active &&
                            c.ContentTypeName.Equals(contentTypeName, StringComparison.OrdinalIgnoreCase) &&
                            c.PropertyName.Equals(propertyName, StringComparison.OrdinalIgnoreCase)
                        ).FirstOrDefault();
                    if (customPropertySetting != null)
                    {
                        // Only settings marked Custom that have a base format apply. Empty
                        // alternative formats are dropped.
                        if (customPropertySetting.Custom &&
                            !string.IsNullOrEmpty(customPropertySetting.BaseFormat))
                        {
                            List<string> formatList = new List<string>();
                            formatList.Add(customPropertySetting.BaseFormat);
                            if (!string.IsNullOrEmpty(customPropertySetting.AlternativeFormat1)) formatList.Add(customPropertySetting.AlternativeFormat1);
                            if (!string.IsNullOrEmpty(customPropertySetting.AlternativeFormat2)) formatList.Add(customPropertySetting.AlternativeFormat2);
                            if (!string.IsNullOrEmpty(customPropertySetting.AlternativeFormat3)) formatList.Add(customPropertySetting.AlternativeFormat3);
                            if (!string.IsNullOrEmpty(customPropertySetting.AlternativeFormat4)) formatList.Add(customPropertySetting.AlternativeFormat4);
                            if (!string.IsNullOrEmpty(customPropertySetting.AlternativeFormat5)) formatList.Add(customPropertySetting.AlternativeFormat5);
                            // The base and alternatives are joined with ':', which GetMediaFormat
                            // reads as parts of one format entry. For example, base Large and
                            // alternative 400 give one entry holding the Large template id and
                            // @w400h10000.jpg, unless a value itself contains ',' or ';'.
                            string formats = String.Join(":", formatList.ToArray());
                            setting.MediaFormat = GetMediaFormat(formats);
                        }
                    }
                }
            }
            //sets the message to let the ModuleController know what rootfolder to exclude in the media picker
            List<TeltaVioSettings.CustomSiteSetting> customSiteSettings = TeltaVioSettings.CurrentTeltaVioSettings.GetCustomSiteSettings();
            // The setting for the current site decides which root folder and deployment site the
            // picker is limited to. When no site setting matches, MediaFilter is left as it was.
            TeltaVioSettings.CustomSiteSetting siteSetting = customSiteSettings.Where(c => c.SiteId == SiteDefinition.Current.Id).FirstOrDefault();
            if (siteSetting != null)
            {
                // MediaFilter is created with zero ids when absent, and both ids are then taken
                // from the site setting.
                if (setting.MediaFilter == null) setting.MediaFilter = new MediaFilter() { DeploymentSiteId = 0, RootFolderId = 0 };
                setting.MediaFilter.RootFolderId = siteSetting.TeltaVioRootFolderId;
                setting.MediaFilter.DeploymentSiteId = siteSetting.TeltaVioDeploymentSiteId;
            }            
            // Handlers receive the finished setting, with the content reference, just before it is
            // returned.
            _eventManager.OnMediaPickerSettingEvent(new TeltaVioEventArgs()
            {
                CurrentContentReference = contentReference,
                MediaPickerSetting = setting
            });
            return setting;
        }

        /// <summary>
        /// Get the template used in the TinyMCE for the specific type of media.
        /// </summary>
        /// <param name="templateType">The type of media</param>
        /// <returns>The template</returns>
        public static string GetTinyTemplate(MediaType templateType)
        {
            LocalizationService localizationService = ServiceLocator.Current.GetInstance<LocalizationService>();
            string template = "";
            // A configured template wins over the default. Unknown matches no case and leaves an
            // empty template, so the method returns an empty string.
            switch (templateType)
            {
                case MediaType.Image:
                    template = String.IsNullOrEmpty(TeltaVioSettings.CurrentTeltaVioSettings.TinyTemplateImage) ? DefaultViewTemplateImage
                        : TeltaVioSettings.CurrentTeltaVioSettings.TinyTemplateImage;
                    break;
                case MediaType.Video:
                    template = String.IsNullOrEmpty(TeltaVioSettings.CurrentTeltaVioSettings.TinyTemplateVideo) ? DefaultViewTemplateVideo
                        : TeltaVioSettings.CurrentTeltaVioSettings.TinyTemplateVideo;
                    break;
                case MediaType.Document:
                    template = String.IsNullOrEmpty(TeltaVioSettings.CurrentTeltaVioSettings.TinyTemplateDocument) ? DefaultViewTemplateDocument
                        : TeltaVioSettings.CurrentTeltaVioSettings.TinyTemplateDocument;
                    break;
            }
            //Let's look for keywords to translate in the template
            Regex regEx = new Regex(TeltaVioVariableRegExp, RegexOptions.IgnoreCase);
            MatchCollection matches = regEx.Matches(template);
            // Walks the matches from last to first, so replacing one token does not shift the
            // Index of the matches still to be handled.
            for (int i = matches.Count - 1; i >= 0; i--)
            {
                Match match = matches[i];
                string translation = "";
                //If it is a translation, let's do the functionality that is primary
                if (match.Value.Split(':')[0].ToLower() == TranslatePattern)
                {
                    // Strips the {translate: prefix and the closing brace. For example,
                    // {translate:/x/y,Hi} has length 19, and taking 19 − 10 − 2 = 7 characters
                    // from index 11 gives /x/y,Hi.
                    string inerVar = match.Value.Substring(TranslatePattern.Length + 1, match.Value.Length - TranslatePattern.Length - 2);
                    // Splitting on ',' cuts a fallback at its first comma. Quotes around the
                    // fallback stay part of the text.
                    string[] splitCreditentials = inerVar.Split(',');
                    //The first parameter is the language folder path to match against, the sencond is a value to return if literal not found.
                    translation = localizationService.GetString(splitCreditentials[0], splitCreditentials.Length > 1 ? splitCreditentials[1] : splitCreditentials[0]);
                    template = template.Substring(0, match.Index) + translation + template.Substring(match.Index + match.Length);
                }
            }
            return template;
        }

        /// <summary>
        /// The translation for metadata properties used in the TeltaVioPicker.
        /// </summary>
        /// <returns>Returns a JSON string</returns>
        public static string GetLanguageDictionary()
        {
            LocalizationService localizationService = ServiceLocator.Current.GetInstance<LocalizationService>();
            // Serialized as a JSON array of objects with key and value, each value being the
            // translation of a fixed key under /teltavio/editdialog/.
            var localization = new[]{new
                            {
                                key = "viewstyle",
                                value = localizationService.GetString("/teltavio/editdialog/viewstyle")
                            },
                            new
                            {
                                key = "dialogsettingslabel",
                                value = localizationService.GetString("/teltavio/editdialog/dialogsettingslabel")
                            },
                            new
                            {
                                key = "imagedescription",
                                value = localizationService.GetString("/teltavio/editdialog/imagedescription")
                            },
                            new
                            {
                                key = "imagetitle",
                                value = localizationService.GetString("/teltavio/editdialog/imagetitle")
                            },
                            new
                            {
                                key = "propertylabel1",
                                value = localizationService.GetString("/teltavio/editdialog/propertylabel1")
                            },
                            new
                            {
                                key = "propertylabel2",
                                value = localizationService.GetString("/teltavio/editdialog/propertylabel2")
                            },
                            new
                            {
                                key = "propertylabel3",
                                value = localizationService.GetString("/teltavio/editdialog/propertylabel3")
                            },
                            new
                            {
                                key = "qbankeditordelete",
                                value = localizationService.GetString("/teltavio/editdialog/qbankeditordelete")
                            },
                            new
                            {
                                key = "qbankeditoredit",
                                value = localizationService.GetString("/teltavio/editdialog/qbankeditoredit")
                            },
                            new
                            {
                                key = "qbankeditortooltip",
                                value = localizationService.GetString("/teltavio/editdialog/qbankeditortooltip")
                            }};
            var jsonSerializer = new JavaScriptSerializer();
            return jsonSerializer.Serialize(localization);
        }

        /// <summary>
        /// Returns a list of viewstyles as a Json format where the key is the translated strings if available.
        /// </summary>
        /// <returns>Returns a json string of viewstyles to be used in picker and tinyMCE</returns>
        public static string GetViewStyles()
        {
            LocalizationService localizationService = ServiceLocator.Current.GetInstance<LocalizationService>();
            // Maps display text to the style value, so the JSON property names are the translated
            // labels. For example, ViewStyles left,right with only left translated as Left gives
            // Left: left and right: right.
            Dictionary<string, string> localviewStyles = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(TeltaVioSettings.CurrentTeltaVioSettings.ViewStyles))
            {
                // Styles are split on ',' without trimming, so a space after a comma becomes part
                // of both the style and its translation key.
                string[] viewStyles = TeltaVioSettings.CurrentTeltaVioSettings.ViewStyles.Split(',');
                foreach (string viewStyle in viewStyles)
                {
                    string localviewStyle = viewStyle;
                    // Dictionary.Add throws on a repeated key. A style listed twice, or two styles
                    // with the same translation, therefore make the method throw.
                    if (localizationService.TryGetString("/teltavio/editdialog/viewstyles/" + viewStyle, out localviewStyle))
                        localviewStyles.Add(localviewStyle, viewStyle);
                    else
                        localviewStyles.Add(viewStyle, viewStyle);
                }
            }            
            var jsonSerializer = new JavaScriptSerializer();
            return jsonSerializer.Serialize(localviewStyles);
        }

        /// <summary>
        /// Get the int of the template from the template name.
        /// </summary>
        /// <param name="templateName">The template name</param>
        /// <returns>The template id OR 0 if not found.</returns>
        public static int GetTemplateId(string templateName)
        {
            // Reloads the shared template list from the service when the cache has expired, then
            // keeps it for TemplatesFlushTimeInMinutes. GetTemplateName shares this cache and its
            // expiry.
            if (_templatesFlushTime < DateTime.Now)
            {
                TeltaVioApi.Api api = new TeltaVioApi.Api(TeltaVioSettings.CurrentTeltaVioSettings.ServiceUsername, TeltaVioSettings.CurrentTeltaVioSettings.ServicePassword);
                _templates = api.Templates();
                _templatesFlushTime = DateTime.Now.AddMinutes(TemplatesFlushTimeInMinutes);
            }
            // Matches by name, ignoring case, and the first match wins. An unknown name returns 0,
            // which GetMediaFormat treats as not found.
            Template template = _templates.Where(t => t.Name != null && t.Name.Equals(templateName, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
            if (template != null)
                return template.Id;
            else
                return 0;
        }

        /// <summary>
        /// Get the template name from the int.
        /// </summary>
        /// <param name="templateId">The template Id</param>
        /// <returns>The template name or empty if it can't be found</returns>
        public static string GetTemplateName(int templateId)
        {
            if (_templatesFlushTime < DateTime.Now)
            {
                TeltaVioApi.Api api = new TeltaVioApi.Api(TeltaVioSettings.CurrentTeltaVioSettings.ServiceUsername, TeltaVioSettings.CurrentTeltaVioSettings.ServicePassword);
                _templates = api.Templates();
                _templatesFlushTime = DateTime.Now.AddMinutes(TemplatesFlushTimeInMinutes);
            }
            // Looks up by exact id; an unknown id returns an empty string.
            Template template = _templates.Where(t => t.Id == templateId).FirstOrDefault();
            if (template != null)
                return template.Name;
            else
                return "";
        }

        /// <summary>
        /// Method for creation a TeltaVioMedia in EPiServer.
        /// </summary>
        /// <param name="mediaId">THe TeltaVio media id to create</param>
        /// <param name="formatTemplates">The list of the alternative formats to create</param>
        /// <param name="accessToken">The access token to use in creation</param>
        /// <param name="contentRef">Content reference to checkin</param>
        /// <returns>The ContentReference to the newly create media and also saves it in EPiServer</returns>
        public static ContentReference AddNewMedia(int mediaId, List<FormatTemplate> formatTemplates, ContentReference contentRef, string accessToken = null)
        {
            // Creates the item in steps: fetch the media metadata, let creating handlers adjust
            // the inputs, fill metadata and formats, download the thumbnail and main file,
            // schedule retries, let saving handlers adjust the item, then publish.
            ILog log = LogManager.GetLogger(typeof(MediaManager));
            log.Info(String.Format("In AddNewMedia with mediaId {0} and {1} templatesIds", mediaId, formatTemplates.Count));
            DateTime startTime = DateTime.Now.AddSeconds(CreationTimeOut);
            // If the media folder reference is empty or the format list has no entries, the method
            // returns EmptyReference and nothing is saved.
            ContentReference mediaFolderRef = AssetsManager.GetCurrentMediaFolder(true);
            Dictionary<string, Blob> blobCache = new Dictionary<string, Blob>();
            if ((mediaFolderRef != ContentReference.EmptyReference) && (formatTemplates.Count > 0))
            {
                TeltaVioApi.Api api = new TeltaVioApi.Api(TeltaVioSettings.CurrentTeltaVioSettings.ServiceUsername, TeltaVioSettings.CurrentTeltaVioSettings.ServicePassword);
                log.Info("Trying to fetch the Media from TeltaVio...");
                // One service call fetches the media metadata. A null result is logged as a
                // warning and gives object id 0.
                Media mediaBase = api.GetMedia(mediaId);
                int teltavioObjectId = mediaBase != null ? mediaBase.ObjectId : 0;
                if (mediaBase != null)
                    log.Info("The media is loaded.");
                else
                    log.Warn("The media is not loaded.");
                log.Info("The TeltaVio Template for the base media was found.");
                IContentRepository iContentRepository = ServiceLocator.Current.GetInstance<IContentRepository>();
                BlobFactory blobFactory = ServiceLocator.Current.GetInstance<BlobFactory>();
                // GetDefault creates an unsaved TeltaVioMedia whose parent is the media folder.
                IQBankMedia teltavioMedia = iContentRepository.GetDefault<TeltaVioMedia>(mediaFolderRef);
                TeltaVioEventArgs eventArgs = new TeltaVioEventArgs()
                {
                    TeltaVioMediaId = mediaId,
                    TeltaVioObjectId = teltavioObjectId,
                    FormatTemplates = formatTemplates,
                    TeltaVioMedia = teltavioMedia,
                    CurrentContentReference = contentRef,
                    CurrentMediaFolder = mediaFolderRef
                };
                // Creating handlers may replace the media object, id, object id, formats, page
                // reference and folder. Every value is read back from the args below, so a
                // handler's changes take effect.
                _eventManager.OnTeltaVioMediaCreatingEvent(eventArgs);
                // If a handler clears TeltaVioMedia, the default object is used instead.
                IQBankMedia updatedMedia = eventArgs.TeltaVioMedia == null ? teltavioMedia : eventArgs.TeltaVioMedia;
                mediaId = eventArgs.TeltaVioMediaId;
                teltavioObjectId = eventArgs.TeltaVioObjectId;
                formatTemplates = eventArgs.FormatTemplates;
                contentRef = eventArgs.CurrentContentReference;
                mediaFolderRef = eventArgs.CurrentMediaFolder;
                updatedMedia.TeltaVioMediaId = mediaId;
                updatedMedia.TeltaVioObjectId = teltavioObjectId;
                updatedMedia.OriginalSize = mediaBase.Dimensions;
                // The flattened metadata from GetTeltaVioMediaProperties is stored on the item
                // together with the chosen formats, whose first entry is the base format.
                updatedMedia.SetPropertyDataCollection(GetTeltaVioMediaProperties(mediaBase));
                updatedMedia.SetMediaFormats(formatTemplates);
                // Size settings are copied from the site configuration onto the item.
                updatedMedia.SizeInfo = TeltaVioSettings.CurrentTeltaVioSettings.GetSizeSettings();
                updatedMedia.Imagetemplate = mediaBase.MimeType.Imagetemplate;
                //Sometimes the video dosen't have the correct mime type, set the remote file attribute to be sure
                updatedMedia.Videotemplate = mediaBase.MimeType.Videotemplate || mediaBase.MimeType.Classification == "video";
                // Cleared so no stale external source is kept. It is set again below only for
                // video with a matching deployed file.
                updatedMedia.ExternalSource = null; //clear the cached external source
                // Video uses the large thumbnail variant and other types the medium one. The
                // thumbnail is stored as a .jpg blob and is null if the download returns no
                // stream.
                string thumbnailUrl = TeltaVioApi.Api.GetMediaUrl(updatedMedia.TeltaVioMediaId, (updatedMedia.MediaType == MediaType.Video ? "thumb_large" :
                        "thumb_medium"));
                updatedMedia.Thumbnail = MediaToBlob(thumbnailUrl, accessToken, ".jpg", blobFactory, updatedMedia, "text/html", Int32.MaxValue);
                //if we have a video, let's try to get the DeployedFile that suits the siteSetting best.
                if (updatedMedia.MediaType == MediaType.Video)
                {

                    if (mediaBase.DeployedFiles != null)
                    {
                        List<TeltaVioSettings.CustomSiteSetting> customSiteSettings = TeltaVioSettings.CurrentTeltaVioSettings.GetCustomSiteSettings();
                        TeltaVioSettings.CustomSiteSetting siteSettings = null;
                        // The page reference left after the handlers ran decides which site's
                        // settings apply.
                        ContentReference contentReferenceToCheck = eventArgs != null ? eventArgs.CurrentContentReference : contentRef;
                        IEnumerable<IContent> ancestors = iContentRepository.GetAncestors(contentReferenceToCheck);
                        // The first site setting whose start page is among the page's ancestors
                        // wins. If none matches, the first setting in the list is used.
                        foreach (var siteSettingsCandidate in customSiteSettings)
                        {
                            if (ancestors.Where(a => a.ContentLink.ID.Equals(siteSettingsCandidate.StartPage.ID)).Count() > 0)
                            {
                                siteSettings = siteSettingsCandidate;
                                break;
                            }
                        }
                        if (siteSettings == null && customSiteSettings != null && customSiteSettings.Count > 0) siteSettings = customSiteSettings[0];
                        if (siteSettings != null)
                        {
                            // Takes the first deployed file made with the site's default video
                            // template. Without one, ExternalSource stays null.
                            DeploymentFile deploymentFile = mediaBase.DeployedFiles.Where(d => d.ImageTemplateId == siteSettings.DefaultVideoTemplateId)
                                .FirstOrDefault();
                            if (deploymentFile != null)
                            {
                                updatedMedia.ExternalSource = siteSettings.DefaultViewPath + deploymentFile.RemoteFile;
                                log.Debug("The External Source has been created based on " + mediaBase.FileName
                                    + " (source:'" + updatedMedia.ExternalSource + "' template: " + formatTemplates[0].BaseTemplate + ")");
                            }
                        }
                        else
                        {
                            // Reached only when there are no site settings at all.
                            log.Warn("No site settings was found for page id " + contentReferenceToCheck.ID);
                        }
                    }
                }
                else if (updatedMedia.MediaType == MediaType.Document)
                {
                    // Documents are downloaded without conversion (empty template) and keep the
                    // extension of the original file name.
                    string extension = SystemIO.GetExtension(mediaBase.FileName);
                    string binaryDataUrl = TeltaVioApi.Api.GetMediaUrl(updatedMedia.TeltaVioMediaId, "");
                    updatedMedia.BinaryData = MediaToBlob(binaryDataUrl, accessToken, extension, blobFactory, updatedMedia, "text/html", Int32.MaxValue);
                    blobCache.Add(binaryDataUrl, updatedMedia.BinaryData);
                    log.Debug("The BinaryData (document) has been created based on " + mediaBase.FileName
                        + " (template: " + formatTemplates[0].BaseTemplate + ")");
                }
                else
                {
                    // Images and other non-video types download the first format's template as the
                    // main binary data, keeping the original file's extension.
                    string extension = SystemIO.GetExtension(mediaBase.FileName);
                    string binaryDataUrl = TeltaVioApi.Api.GetMediaUrl(updatedMedia.TeltaVioMediaId,
                               formatTemplates.Count > 0 ? formatTemplates[0].DownloadTemplate : "");
                    updatedMedia.BinaryData = MediaToBlob(binaryDataUrl, accessToken, extension, blobFactory, updatedMedia, "text/html", Int32.MaxValue);
                    blobCache.Add(binaryDataUrl, updatedMedia.BinaryData);
                    log.Debug("The BinaryData has been created based on " + mediaBase.FileName + " (template: " + formatTemplates[0].BaseTemplate + ")");
                }
                // A fully updated item needs no retries; otherwise the count depends on type. For
                // example, an image gets 3 retries with the first one due immediately by
                // GetUpdateRetryTime, and a video gets 5 with the first one due after one minute.
                updatedMedia.UpdateRetryLeft = updatedMedia.IsAllMediaUpdated() ? 0 : GetRetryCount(updatedMedia.MediaType);
                updatedMedia.UpdateRetryTime = GetUpdateRetryTime(updatedMedia.MediaType, DateTime.Now, updatedMedia.UpdateRetryLeft);
                // Cleared here. UpdateMedia sets it again when later downloads still leave formats
                // missing.
                updatedMedia.MediaUpdateProblem = false;
                updatedMedia.OriginalName = mediaBase.Name;
                // The item is named from the file name, made unique within the folder.
                updatedMedia.Name = AssetsManager.GetUniqueName(mediaFolderRef, mediaBase.FileName);                
                eventArgs.TeltaVioMedia = updatedMedia;
                // Saving handlers get the finished item and may still change it before it is
                // published.
                _eventManager.OnTeltaVioMediaSavingEvent(eventArgs);
                //The code have to be here because we might have modified the media in the event that is handlede before
                updatedMedia.Name = AssetsManager.GetUniqueName(mediaFolderRef, mediaBase.FileName); 
                // Published with AccessLevel.NoAccess, so no access check is made against the
                // current user. The new reference is returned.
                ContentReference contentRefSaved = iContentRepository.Save(updatedMedia, EPiServer.DataAccess.SaveAction.Publish, AccessLevel.NoAccess);
                log.Info("A new TeltaVioMedia has been saved and published with base data.");
                return contentRefSaved;
            }
            else
            {
                log.Warn("A mediaFolder could not be found or there is no pickerFormatTemplates.");
                return ContentReference.EmptyReference;
            }
        }

        /// <summary>
        /// Updates the media with the correct information for the correct alternatives.
        /// Based on settings it will only update one of the alternatives at a time.
        /// </summary>
        /// <param name="mediaReference">The media reference</param>
        /// <param name="api">The API to use for image creation.</param>
        /// <param name="accessToken">An accesstoken to use for authenthication.</param>
        /// <param name="stillNeedUpdate">Out boolean if there is still more to update for the media.</param>
        /// <param name="callsLeft">Remaining API calls left.</param>
        /// <returns>True if all images and alternatives could be updated. False if it could not be fully updated.</returns>
        public static bool UpdateMedia(ContentReference mediaReference, TeltaVioApi.Api api, string accessToken, out bool stillNeedUpdate, ref int callsLeft)
        {
            // Works on one item per call. Only when a retry is due does it make a writable clone,
            // restore a missing main blob and thumbnail, download missing image formats, count
            // down the retries and publish. Otherwise it only reports through stillNeedUpdate.
            ILog log = LogManager.GetLogger(typeof(MediaManager));
            IContentRepository repository = ServiceLocator.Current.GetInstance<IContentRepository>();
            BlobFactory blobFactory = ServiceLocator.Current.GetInstance<BlobFactory>();
            bool allImagesUpdated = true;
            stillNeedUpdate = false;
            IQBankMedia updateMedia = null;
            // A missing item is swallowed here and handled below as a load error that returns
            // false.
            try
            {
                updateMedia = repository.Get<IQBankMedia>(mediaReference);
            }
            catch (ContentNotFoundException)
            {
            }
            if (updateMedia != null)
            {
                // Defaults to the stored problem flag. The due branch clears it when all formats
                // end up present.
                stillNeedUpdate = updateMedia.MediaUpdateProblem;
                // Due when no retry time was ever set, or when retries remain and the retry time
                // has passed. For example, an image saved with 3 retries and a time of now plus 0
                // minutes is due on the next call.
                if (updateMedia.UpdateRetryTime == DateTime.MinValue || (updateMedia.UpdateRetryLeft > 0 && updateMedia.UpdateRetryTime < DateTime.Now))
                {
                    // Published content is read-only, so the changes go to a writable clone, which
                    // is then saved.
                    IQBankMedia version = updateMedia.CreateWritableClone() as IQBankMedia;
                    version.MediaUpdateProblem = false;
                    Dictionary<string, Blob> blobCache = new Dictionary<string, Blob>();
                    log.Info("Trying to fetch the Media from TeltaVio...");
                    List<FormatTemplate> formatTemplates = version.GetMediaFormats();
                    if (formatTemplates != null && formatTemplates.Count() > 0)// if the first format is empty we do not care to look for the media
                    {
                        // Documents are fetched without conversion, matching AddNewMedia.
                        string formatTemplate = formatTemplates[0].DownloadTemplate;
                        if (version.MediaType == MediaType.Document)
                        {
                            formatTemplate = "";//empty means No convertion
                        }
                        string url = TeltaVioApi.Api.GetMediaUrl(version.TeltaVioMediaId, formatTemplate);
                        if (!String.IsNullOrEmpty(url))
                        {
                            // The main file is downloaded only when its blob is missing. The URL
                            // is cached either way, so an image format with the same template
                            // reuses this blob in UpdateAlternatives instead of downloading again.
                            if (version.BinaryData == null)
                            {
                                string extension = SystemIO.GetExtension(version.Name);
                                version.BinaryData = MediaToBlob(url, accessToken, extension, blobFactory, version, "text/html", Int32.MaxValue);
                            }
                            blobCache.Add(url, version.BinaryData);
                        }
                    }
                    // One service call per due item, counted against the caller's budget through
                    // callsLeft.
                    Media media = api.GetMedia(version.TeltaVioMediaId);
                    callsLeft--;
                    if (version.Thumbnail == null)
                    {
                        string thumbnailUrl = TeltaVioApi.Api.GetMediaUrl(version.TeltaVioMediaId, (version.MediaType == MediaType.Video ? "thumb_large" :
                                "thumb_medium"));
                        version.Thumbnail = MediaToBlob(thumbnailUrl, accessToken, ".jpg", blobFactory, version, "text/html", Int32.MaxValue);
                    }
                    // DateTime.MaxValue turns off the timeout, so every missing image format is
                    // attempted in this pass.
                    UpdateAlternatives(ref version, blobFactory, media, accessToken, DateTime.MaxValue, blobCache);
                    // Uses up one retry and schedules the next. For an image, 3 → 2 gives now plus
                    // 5 minutes, 2 → 1 gives now plus 30 minutes, and 1 → 0 gives
                    // PropertyDate.MaxValue.
                    version.UpdateRetryLeft--;
                    version.UpdateRetryTime = GetUpdateRetryTime(version.MediaType, DateTime.Now, version.UpdateRetryLeft);
                    // The item counts as done only when IsAllMediaUpdated holds. The retry count
                    // is then zeroed so the item is no longer due.
                    version.MediaUpdateProblem = !version.IsAllMediaUpdated();
                    if (!version.MediaUpdateProblem)
                    {
                        stillNeedUpdate = false;
                        version.UpdateRetryLeft = 0;
                    }
                    else
                    {
                        log.Warn(String.Format("Not all media formats where updated for id {0}!", version.ContentLink.ID));
                    }
                    TeltaVioEventArgs eventArgs = new TeltaVioEventArgs { TeltaVioMedia = version };
                    _eventManager.OnTeltaVioMediaSavingEvent(eventArgs);
                    try
                    {
                        repository.Save(version, EPiServer.DataAccess.SaveAction.Publish, AccessLevel.NoAccess);

                        log.Info("A new TeltaVioMedia has been saved and published again with additional media.");
                    }
                    catch (System.ComponentModel.DataAnnotations.ValidationException ve)
                    {
                        version.MediaUpdateProblem = true;
                        log.Warn(String.Format("The media with id {0} could not be re-saved!", version.ContentLink.ID), ve);
                    }
                    return !version.MediaUpdateProblem;
                }
                else
                {
                    // The item is not due yet or has no retries left. It is reported as still
                    // needing an update, and the method returns true because nothing failed in
                    // this call.
                    stillNeedUpdate = true;
                }
            }
            else
            {
                allImagesUpdated = false;
                log.Error(String.Format("The Teltavio EPiServer Media with content reference id {0} can´t be loaded.", mediaReference.ID));
            }
            return allImagesUpdated;
        }

        /// <summary> 
        /// Get the alternative formats from the string in sitedefinition.
        /// </summary>
        /// <param name="formats">Formats separated by ',' or ';', each built of ':'-separated parts (¤name, !title, #id, @size, width or template name)</param>
        /// <returns>All alternative formats that is send in as a string format</returns>
        public static MediaFormat GetMediaFormat(string formats)
        {
            // Each comma- or semicolon-separated entry becomes one MediaAlternativeFormat, with
            // ids taken from its ':'-separated parts. A later part that sets the search text
            // overwrites an earlier one, so the label shows the last id part.
            List<MediaAlternativeFormat> mediaAlternativeFormats = new List<MediaAlternativeFormat>();
            if (!String.IsNullOrEmpty(formats))
            {
                // Null or empty input gives an empty MediaFormat. Otherwise every entry, even an
                // empty one between separators, yields one format.
                string[] templates = formats.Split(new char[] { ',', ';' });
                for (int i = 0; i < templates.Length; i++)
                {
                    string template = templates[i].Trim();
                    string[] parts = template.Split(':');
                    List<string> ids = new List<string>();
                    string name = null;
                    string displayName = null;
                    string searchTextInUI = null;
                    for (int j = 0; j < parts.Length; j++)
                    {
                        int id = 0;
                        string part = parts[j];
                        // A '#' part is a numeric template id. A zero or unparsable id is dropped.
                        if (part.StartsWith("#"))
                        {
                            int.TryParse(part.Substring(1), out id);
                            if (id != 0)
                            {
                                ids.Add("#" + id);
                                searchTextInUI = "id=" + id.ToString();
                            }
                        }
                        else if (part.StartsWith("@"))
                        {
                            // An '@' part is a size specification kept as given, with .jpg added
                            // when SystemIO.GetExtension finds no extension; for example, @w200
                            // becomes @w200.jpg.
                            string extension = SystemIO.GetExtension(part);
                            if (String.IsNullOrEmpty(extension)) part += ".jpg";
                            ids.Add(part);
                            searchTextInUI = part;
                        }
                        else if (part.StartsWith("!"))
                        {
                            displayName = part.Substring(1);
                        }
                        else if (part.StartsWith("¤"))
                        {
                            name = part.Substring(1);
                        }
                        else
                        {
                            // A bare number is a width. For example, 800 becomes @w800h10000.jpg.
                            int widthNumber = 0;
                            if (Int32.TryParse(part, out widthNumber))
                            {
                                searchTextInUI = string.Format("@w{0}h{1}.{2}", widthNumber,HeightToForceUseOfWidth,DefaultExtension);
                                ids.Add(searchTextInUI);
                            }
                            else
                            {
                                // Any other text is a template name resolved through the cached
                                // template list. An unknown name adds nothing, which can leave the
                                // format with no ids.
                                id = GetTemplateId(part.Trim());
                                if (id != 0)
                                {
                                    ids.Add(id.ToString());
                                    searchTextInUI = "id="+id.ToString();
                                }
                            }
                        }
                    }
                    // The default name and label use the 1-based entry position. For example, a
                    // second entry #12 gives the name Format2 and the label Format 2 (id=12).
                    if (String.IsNullOrEmpty(name))
                        name = String.Format("Format{0}", i + 1);
                    if (String.IsNullOrEmpty(displayName))
                        displayName = String.Format("Format {0}{1}",
                            i + 1, (searchTextInUI == null) ? "" : " (" + searchTextInUI + ")");
                    mediaAlternativeFormats.Add(new MediaAlternativeFormat(name, displayName, ids.ToArray()));
                }
            }
            return new MediaFormat(mediaAlternativeFormats.ToArray());
        }

        /// <summary>
        /// Get all TeltaVioMedia properties as MediaPropertyData
        /// </summary>
        /// <param name="media">The Media from the TeltaVioApi model</param>
        /// <returns>The new TeltaVioMediaProperties as MediaPropertyData</returns>
        public static List<MediaPropertyData> GetTeltaVioMediaProperties(Media media)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            List<MediaPropertyData> propertyList = new List<MediaPropertyData>();
            // The media name always comes first, under system name name, with null turned into an
            // empty string.
            propertyList.Add(new MediaPropertyData()
            {
                Name = "Name",
                SystemName = "name",
                Value = media.Name == null ? "" : media.Name
            });
            foreach (PropertySet propertySet in media.PropertySets)
            {
                foreach (CymeVan.TeltaVioApi.Model.Property property in propertySet.Properties)
                {
                    if (property.Value != null)
                    {
                        // A value that starts like a JSON array of objects is multi-valued
                        // metadata. Each object carries a value and a propertyType object holding
                        // name and systemName.
                        if (property.Value.StartsWith(@"[{"))
                        {
                            List<object> metaValues = serializer.Deserialize<List<object>>(property.Value);
                            foreach (var metaValue in metaValues)
                            {
                                string value = null;
                                string name = null;
                                string subSystemName = null;

                                Dictionary<string, object> valueCollection = metaValue as Dictionary<string, object>;
                                if (valueCollection != null)
                                {
                                    foreach (KeyValuePair<string, object> item in valueCollection)
                                    {
                                        if (item.Key == "value") value = item.Value == null ? null : item.Value.ToString();
                                        else if (item.Key == "propertyType")
                                        {
                                            Dictionary<string, object> subValue = item.Value as Dictionary<string, object>;
                                            foreach (KeyValuePair<string, object> subItem in subValue)
                                            {
                                                if (subItem.Key == "name") name = subItem.Value == null ? null : subItem.Value.ToString();
                                                else if (subItem.Key == "systemName") subSystemName = subItem.Value == null ? null : subItem.Value.ToString();
                                            }
                                        }
                                    }
                                }
                                if (value != null)
                                {
                                    // Values with the same system name are merged into one entry
                                    // joined by ', '; for example, a then b gives a, b. This also
                                    // appends to an entry from another property set, or to the
                                    // name entry when the system name is name.
                                    MediaPropertyData data = propertyList.Where(p => p.SystemName == subSystemName).FirstOrDefault();
                                    if (data != null) data.Value = data.Value + ", " + value;
                                    else propertyList.Add(new MediaPropertyData()
                                    {
                                        Name = name,
                                        SystemName = subSystemName,
                                        Value = value
                                    });
                                }
                            }
                        }
                        else
                        {
                            // A plain value is added as it is, one entry per property, without
                            // merging.
                            if (property.Value != null)
                            {
                                propertyList.Add(new MediaPropertyData()
                                {
                                    Name = property.PropertyType.Name,
                                    SystemName = property.PropertyType.SystemName,
                                    Value = property.Value,
                                });
                            }
                        }
                    }
                }
            }
            return propertyList;
        }


        /// <summary>
        /// Get a Name-Value collection of all TeltaVioMedia properties as MediaPropertyData.
        /// Will also update the TinyMCE and EditDialog with the latest information on the splitted metadatavalues
        /// </summary>
        /// <param name="contentReference">The reference to the TeltaVioMedia</param>
        /// <param name="teltavioMedia">The loaded TeltaVioMedia</param>
        /// <returns>The name-value pairs used in the templates</returns>
        public static KeyValuePair<string, string>[] GetPropertyValueList(ContentReference contentReference, out IQBankMedia teltavioMedia)
        {
            // A null or empty reference returns an empty array and leaves the out media null.
            teltavioMedia = null;
            if (contentReference != null && contentReference != ContentReference.EmptyReference)
            {
                IContentRepository repository = ServiceLocator.Current.GetInstance<IContentRepository>();
                UrlResolver urlResolver = ServiceLocator.Current.GetInstance<UrlResolver>();
                teltavioMedia = repository.Get<IQBankMedia>(contentReference);
                // Three configured system names select which metadata values fill qbankproperty1
                // to qbankproperty3. A missing match gives an empty string.
                string metaDataName1 = TeltaVioSettings.CurrentTeltaVioSettings.PropertyName1;
                string metaDataName2 = TeltaVioSettings.CurrentTeltaVioSettings.PropertyName2;
                string metaDataName3 = TeltaVioSettings.CurrentTeltaVioSettings.PropertyName3;
                List<MediaPropertyData> propertyDataCollection = teltavioMedia.GetPropertyDataCollection();
                MediaPropertyData meta1 = propertyDataCollection.Where(p => p.SystemName == metaDataName1).FirstOrDefault();
                MediaPropertyData meta2 = propertyDataCollection.Where(p => p.SystemName == metaDataName2).FirstOrDefault();
                MediaPropertyData meta3 = propertyDataCollection.Where(p => p.SystemName == metaDataName3).FirstOrDefault();
                //update for view otherwise we have old information, this can happen after publishing an version that has an old state.
                string property1 = meta1 == null ? "" : meta1.Value;
                string property2 = meta2 == null ? "" : meta2.Value;
                string property3 = meta3 == null ? "" : meta3.Value;
                string url = urlResolver.GetUrl(contentReference);
                string queryString = teltavioMedia.SizeInfoExtension;
                // The size query from SizeInfoExtension is appended to the public URL.
                string urlWithSizes = url + queryString;//ContextMode activates some more features in the media, first cropping in editmodeview and playing in preview mode
                // Edit-mode URL of the same item.
                string editUrl = urlResolver.GetUrl(contentReference, null,new VirtualPathArguments() { ContextMode = EPiServer.Web.ContextMode.Edit });
                string mediaName = teltavioMedia.Name;
                // templatename and templateid are always returned as empty strings.
                string templateName = "";
                string templateId = "";
                string title = teltavioMedia.Name;
                string externalSource = teltavioMedia.ExternalSource;
                string mediaType = teltavioMedia.MediaType.ToString();
                // Site root with its trailing slash removed, so it can be followed directly by a
                // path, as in {siteurl}{url}.
                string siteUrl = SiteDefinition.Current.SiteUrl.AbsoluteUri.TrimEnd('/');
                // The keys match the brace tokens of the view templates, such as {url}, {alttext},
                // {externalsource} and {siteurl}.
                return new KeyValuePair<string, string>[]{
                    new KeyValuePair<string,string>("qbankproperty1",property1), 
                    new KeyValuePair<string,string>("qbankproperty2",property2), 
                    new KeyValuePair<string,string>("qbankproperty3",property3), 
                    new KeyValuePair<string,string>("url", urlWithSizes),
                    new KeyValuePair<string,string>("editurl", editUrl),
                    new KeyValuePair<string,string>("medianame",mediaName),
                    new KeyValuePair<string,string>("alttext",mediaName),
                    new KeyValuePair<string,string>("templatename",templateName),
                    new KeyValuePair<string,string>("templateid", templateId),
                    new KeyValuePair<string,string>("title", title),
                    new KeyValuePair<string, string>("externalsource", externalSource),
                    new KeyValuePair<string, string>("mediatype", mediaType),
                    new KeyValuePair<string, string>("siteurl", siteUrl)
                };
            } else            
                return new KeyValuePair<string,string>[0];
        }               

        /// <summary>
        /// Get the corresponding retry count based on media type.
        /// </summary>
        /// <param name="mediaType">The type of media</param>
        /// <returns>The amount of retries allowed</returns>
        private static int GetRetryCount(MediaType mediaType)
        {
            // Image and document get 3 retries, video gets 5 and anything else gets 2. AddNewMedia
            // uses this when not all files were fetched.
            switch (mediaType)
            {
                case MediaType.Image:
                    return CreationTimeOut;
                case MediaType.Document:
                    return CreationTimeOut;
                case MediaType.Video:
                    return CreationTimeOut + 2;
                default:
                    return CreationTimeOut - 1;
            }
        }

        /// <summary>
        /// Gets the media stream from a URL.
        /// </summary>
        /// <param name="mediaUrl">The external media url (e.g the url to TeltaVio)</param>
        /// <param name="accessToken">The accesstoken to use for authenthication</param>
        /// <param name="mimeType">The mimetype of the media</param>
        /// <param name="maxLength">The maximum length of the stream</param>
        /// <returns>The stream based on the parameters</returns>
        public static Stream GetMediaStream(string mediaUrl, string accessToken, string mimeType, int maxLength = Int32.MaxValue)
        {
            // The access token is appended as a query parameter, using '?' or '&' depending on
            // whether the URL already has a query. For example, x?a=1 gives x?a=1&access_token=T.
            // A null mediaUrl throws at IndexOf.
            string url = string.Format("{0}{1}access_token={2}", mediaUrl, (mediaUrl.IndexOf("?") > -1 ? "&" : "?"), accessToken);
            return SystemIO.LoadMedia(url, mimeType, maxLength);
        }

        /// <summary>
        /// Used if Trying to update the content media...
        /// Get the time of the next retry based on media type.
        /// The more updates that are left, the sooner the next retry is done.
        /// </summary>
        /// <param name="mediaType">The type of media</param>
        /// <param name="lastTryTime">Time last try was done</param>
        /// <param name="updatesLeft">chjecked against the retry count</param>
        /// <returns>The time of the next retry</returns>
        public static DateTime GetUpdateRetryTime(MediaType mediaType, DateTime lastTryTime, int updatesLeft)
        {
            // With zero or negative retries left, the result is PropertyDate.MaxValue, meaning no
            // further retry time.
            DateTime updateTime = PropertyDate.MaxValue;
            switch (mediaType)
            {
                case MediaType.Video:
                    // Video: with 5 or more retries left the next retry is 1 minute after
                    // lastTryTime, with 4 it is 15 minutes, with 3 it is 60 minutes, with 2 it is
                    // 5 hours and with 1 it is 30 days.
                    if (updatesLeft > 4) updateTime = lastTryTime.AddMinutes(1);
                    else if (updatesLeft > 3) updateTime = lastTryTime.AddMinutes(15);
                    else if (updatesLeft > 2) updateTime = lastTryTime.AddMinutes(60);
                    else if (updatesLeft > 1) updateTime = lastTryTime.AddHours(5);
                    else if (updatesLeft > 0) updateTime = lastTryTime.AddDays(30);
                    break;
                default:
                    // Other types: with 3 or more retries left the next retry is immediate, with 2
                    // it is after 5 minutes and with 1 after 30 minutes.
                    if (updatesLeft > 2) updateTime = lastTryTime.AddMinutes(0);
                    else if (updatesLeft > 1) updateTime = lastTryTime.AddMinutes(5);
                    else if (updatesLeft > 0) updateTime = lastTryTime.AddMinutes(30);
                    break;
            }
            return updateTime;
        }
        #region Private methods

        /// <summary>
        /// Updates the alternatives. It goes through the media fromat 1 to 10 and updates all alternatives.
        /// </summary>
        /// <param name="teltavioMedia">The media to update. Will also update this.</param>
        /// <param name="blobFactory">The factory to use for image creation.</param>
        /// <param name="media">The Media from TeltaVio</param>
        /// <param name="accessToken">An access token to use for authenthication</param>
        /// <param name="timeOutTime">A timeout for the update process.</param>
        private static void UpdateAlternatives(ref IQBankMedia teltavioMedia, BlobFactory blobFactory, Media media, string accessToken, DateTime timeOutTime ,
            Dictionary<string, Blob> blobCache)
        {
            // Fills only image formats. Index 0 of the format list is the main file, so the loop
            // starts at 1 and maps indices 1 to 9 onto Format1 to Format9. Other media types are
            // left unchanged.
            ILog log = LogManager.GetLogger(typeof(MediaManager));
            if (teltavioMedia.MediaType == MediaType.Image)
            {
                List<FormatTemplate> formatTemplates = teltavioMedia.GetMediaFormats();
                for (int number = 1; number < formatTemplates.Count; number++)
                {
                    // The timeout is checked before each format. Once it has passed, each
                    // remaining format is skipped with its own warning.
                    if (DateTime.Now < timeOutTime)
                    {
                        string formatTemplate = formatTemplates[number].DownloadTemplate;
                        // A format with no download template is skipped.
                        if (!String.IsNullOrEmpty(formatTemplate))
                        {
                            bool shouldCreateNew = true;
                            //Making sure we don't have to update already valid media formats.               
                            switch (number)
                            {
                                case 1:
                                    shouldCreateNew = teltavioMedia.Format1 == null;
                                    break;
                                case 2:
                                    shouldCreateNew = teltavioMedia.Format2 == null;
                                    break;
                                case 3:
                                    shouldCreateNew = teltavioMedia.Format3 == null;
                                    break;
                                case 4:
                                    shouldCreateNew = teltavioMedia.Format4 == null;
                                    break;
                                case 5:
                                    shouldCreateNew = teltavioMedia.Format5 == null;
                                    break;
                                case 6:
                                    shouldCreateNew = teltavioMedia.Format6 == null;
                                    break;
                                case 7:
                                    shouldCreateNew = teltavioMedia.Format7 == null;
                                    break;
                                case 8:
                                    shouldCreateNew = teltavioMedia.Format8 == null;
                                    break;
                                case 9:
                                    shouldCreateNew = teltavioMedia.Format9 == null;
                                    break;
                                default:
                                    break;
                            }
                            if (shouldCreateNew)
                            {
                                string url = ""; //empty means No conversion use the Original
                                url = TeltaVioApi.Api.GetMediaUrl(teltavioMedia.TeltaVioMediaId, formatTemplate);
                                Blob blob = null;
                                // The cache avoids downloading the same converted URL twice. This
                                // happens when two formats share a template, or when one matches
                                // the main file already cached by UpdateMedia.
                                if (blobCache.ContainsKey(url))
                                {
                                    blob = blobCache[url];
                                }
                                else
                                {
                                    // Alternatives take the extension of the item's name.
                                    string extension = SystemIO.GetExtension(teltavioMedia.Name);
                                    blob = MediaToBlob(url, accessToken, extension, blobFactory, teltavioMedia, "text/html", Int32.MaxValue);
                                    blobCache.Add(url, blob);
                                }
                                // A failed download leaves the slot null, so a later call finds
                                // shouldCreateNew true and tries it again.
                                if (blob != null)
                                {
                                    switch (number)
                                    {
                                        case 1:
                                            teltavioMedia.Format1 = blob;
                                            break;
                                        case 2:
                                            teltavioMedia.Format2 = blob;
                                            break;
                                        case 3:
                                            teltavioMedia.Format3 = blob;
                                            break;
                                        case 4:
                                            teltavioMedia.Format4 = blob;
                                            break;
                                        case 5:
                                            teltavioMedia.Format5 = blob;
                                            break;
                                        case 6:
                                            teltavioMedia.Format6 = blob;
                                            break;
                                        case 7:
                                            teltavioMedia.Format7 = blob;
                                            break;
                                        case 8:
                                            teltavioMedia.Format8 = blob;
                                            break;
                                        case 9:
                                            teltavioMedia.Format9 = blob;
                                            break;
                                        default:
                                            break;
                                    }
                                    log.Debug("The Alternative Media hase been created for 'format" + number + "' based on " + url +
                                        " (template " + formatTemplate + ")");
                                }
                                else
                                {
                                    log.Warn(String.Format("Alternative media {0} was not created.", url));
                                }
                            }
                        }
                    }
                    else
                    {
                        log.Warn("Not all media was create during the media creation.");
                    }

                }
            }
            else
            {
                log.Info("The Media was not of the type Image and no alternatives have been created.");
            }
        }


        /// <summary>
        /// Get a blob from the mediaUrl to use in the supplied teltavio media
        /// </summary>
        /// <param name="mediaUrl">The url to the media that we want to convert</param>
        /// <param name="accessToken">The access token to use for the authentication</param>
        /// <param name="extension">The extension to use for identification</param>
        /// <param name="blobFactory">The factory to create the blob with</param>
        /// <param name="teltavioMedia">The teltavio media to be used for creation (correct folder)</param>
        /// <param name="mimeType">The assumed mime type (used as the correct in case we get an invalid mimetype in response</param>
        /// <param name="maxLength">The maximum length of a stream (Default is Int32.MaxValue)</param>
        /// <returns>The blob created from the input parameters</returns>
        public static Blob MediaToBlob(string mediaUrl, string accessToken, string extension, BlobFactory blobFactory,
            IQBankMedia teltavioMedia, string mimeType, int maxLength = Int32.MaxValue)
        {
            // A null stream gives a null blob, which callers treat as a failed download.
            Stream stream = GetMediaStream(mediaUrl, accessToken, mimeType, maxLength);
            Blob blob = null;
            if (stream != null)
            {
                using (stream)
                {
                    // The blob is created in the item's BinaryDataContainer and named with the
                    // given extension.
                    blob = blobFactory.CreateBlob(teltavioMedia.BinaryDataContainer, extension);
                    //copy stream into blob
                    using (Stream blobStream = blob.OpenWrite())
                    {
                        // Copied in 64 KB chunks until Read returns 0.
                        byte[] buffer = new byte[65536];
                        int bytesRead;
                        while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                            blobStream.Write(buffer, 0, bytesRead);
                        stream.Flush();
                        stream.Close();
                    }
                }
            }
            return blob;
        }

        #region CLEANERS ONLY USED IN DEBUG

        /// <summary>
        /// Locates and deletes all TeltaVioMedia.
        /// </summary>
        /// <param name="doDelete">Do we want to do the operation?</param>
        /// <returns>A list with all the ones was or would be deleted depending on doDelete.</returns>
        public static List<string> FindAndDeleteAllTeltaVioMedia(bool doDelete = false)
        {
            // By default the items are only listed. Deletion happens only when doDelete is true,
            // and that run is logged with the current user's name.
            if (doDelete)
                _log.WarnFormat("FindAndDeleteAllTeltaVioMedia was executed by '{0}'", PrincipalInfo.CurrentPrincipal.Identity.Name);
            List<string> deletedMedias = new List<string>();
            // Only site settings with a non-zero assets folder id are searched.
            TeltaVioSettings.CustomSiteSetting[] customSiteSettings = TeltaVioSettings.CurrentTeltaVioSettings.GetCustomSiteSettings().Where(s => s.AssetsFolderId != 0).ToArray();
            IContentRepository contentRepository = ServiceLocator.Current.GetInstance<IContentRepository>();
            
            foreach (TeltaVioSettings.CustomSiteSetting customSiteSetting in customSiteSettings)
            {
                // A missing assets folder is caught below and skipped.
                ContentReference contentReference = new ContentReference(customSiteSetting.AssetsFolderId);
                ContentFolder contentFolder = null;
                try
                {
                    contentFolder = contentRepository.Get<ContentFolder>(contentReference);
                }
                catch (ContentNotFoundException)
                {
                    contentFolder = null;
                }
                if(contentFolder != null)
                {
                    // All descendants are checked, not just direct children.
                    var descendants = contentRepository.GetDescendents(contentReference);
                    foreach (var descendant in descendants)
                    {
                        string deleted = null;
                        IQBankMedia descendantMedia = null;
                        try
                        {
                            // Content that is not IQBankMedia throws TypeMismatchException and is
                            // skipped without an entry.
                            descendantMedia = contentRepository.Get<IQBankMedia>(descendant);
                            if (descendantMedia != null)
                            {
                                if (doDelete)
                                {
                                    // Deleted with forceDelete true and Administer access
                                    // required. An AccessDeniedException records the item as not
                                    // deletable instead of stopping the run.
                                    contentRepository.Delete(descendant, true, AccessLevel.Administer);
                                    deleted = "#" + descendantMedia.TeltaVioMediaId + ": " + descendantMedia.Name + " (" + descendant.ID + ") - DELETED";
                                    _log.Info("EPiServer TeltaVioMedia deleted: " + deleted);
                                }
                                else
                                {
                                    // The dry-run entry has the same fields without the DELETED
                                    // mark.
                                    deleted = "#" + descendantMedia.TeltaVioMediaId + ":" + descendantMedia.Name + " (" + descendant.ID + ")";
                                }
                            }
                        }
                        catch (TypeMismatchException)
                        {
                        }
                        catch (AccessDeniedException)
                        {
                            if (descendantMedia != null)
                            {
                                deleted = "#" + descendantMedia.TeltaVioMediaId + ":" + descendantMedia.Name + " (" + descendant.ID +
                                    ") - CAN'T DELETE, NO ADMIN ACCESS";
                            }
                        }
                        // Items that produced no text, such as skipped content, add nothing to the
                        // result.
                        if (!string.IsNullOrEmpty(deleted))
                        {
                            deletedMedias.Add(deleted);
                        }
                    }
                }
            }
            return deletedMedias;
        }
        #endregion


        #endregion
    }
}
