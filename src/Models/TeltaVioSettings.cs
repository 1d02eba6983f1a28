/*
 * Holds the general TeltaVio settings as a single record in the EPiServer Dynamic Data Store,
 * along with one process-wide cached copy. CurrentTeltaVioSettings loads that copy through
 * DdsFactory the first time it is read. Save replaces the cache and writes the record, and
 * DeleteCurrent removes the cached record from the store and clears the cache. The per-site and
 * per-property settings are kept as JSON strings, which the Get and Set pairs turn into lists and
 * back. GetSizeSettings joins the four site sizes into a single key.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using EPiServer.Core;
using EPiServer.Data;
using EPiServer.Data.Dynamic;
using CymeVan.Core;

namespace CymeVan.Models {
    /// <summary>
    /// This is data storage for all the general teltavio settings. Saved as DynamicData, to be persisted to database
    /// </summary>
    [DataContract]
    [EPiServerDataStore(AutomaticallyRemapStore = true)]

    public class TeltaVioSettings : IDynamicData
    {
        #region Fields
        /// <summary>
        /// A static cache shared by all callers. It stays null until CurrentTeltaVioSettings is
        /// read or Save runs, and DeleteCurrent sets it back to null.
        /// </summary>
        private static TeltaVioSettings _teltavioSettings;

        private Identity _id;
        private string _segmentFormat;
        /// <summary>
        /// These four sizes feed GetSizeSettings, which skips any value that is zero or negative.
        /// </summary>
        private int _size1;
        private int _size2;
        private int _size3;
        private int _size4;
        private bool _responsiveLightActive;
        private bool _baseOnPropertySizes;
        private string _tinyBaseFormats;
        private string _viewStyles;
        private string _tinyTemplateImage;
        private string _tinyTemplateVideo;
        private string _tinyTemplateDocument;
        private string _serviceUsername;
        private string _servicePassword;
        private string _userName;
        private string _password;
        private string _clientId;
        private string _serviceUrl;
        private string _deployUrl;
        private string _uiUrl;
        private string _videoStyle;
        private string _propertyLabel1;
        private string _propertyName1;
        private string _propertyLabel2;
        private string _propertyName2;
        private string _propertyLabel3;
        private string _propertyName3;
        private string _templateRegExp;
        private string _templateAdditional;
        private bool _removeCropping;
        /// <summary>
        /// These two fields hold the JSON text behind GetCustomSiteSettings and
        /// GetCustomPropertySettings and are written by SetSiteSettings and SetPropertySettings, so
        /// callers normally go through those methods.
        /// </summary>
        private string _customSiteSettingsAsJson;
        private string _customPropertySettingsAsJson;
        #endregion

        #region Properties
        /// <summary>
        /// IDynamicData requires this identity, and the Dynamic Data Store uses it to tell whether
        /// saving means updating an existing record or adding a new one.
        /// </summary>
        [DataMember]
        public Identity Id { get { return _id; } set { _id = value; } }

        [DataMember]
        public string SegmentFormat { get { return _segmentFormat; } set { _segmentFormat = value; } }

        [DataMember]
        public int SiteSize1 { get { return _size1; } set { _size1 = value; } }
        
        [DataMember]
        public int SiteSize2 { get { return _size2; } set { _size2 = value; } }

        [DataMember]
        public int SiteSize3 { get { return _size3; } set { _size3 = value; } }

        [DataMember]
        public int SiteSize4 { get { return _size4; } set { _size4 = value; } }

        /// <summary>
        /// ClientResourceRegister reads this flag to decide whether the responsive light scripts
        /// are added to pages.
        /// </summary>
        [DataMember]
        public bool ResponsiveLightActive { get { return _responsiveLightActive; } set { _responsiveLightActive = value; } }

        [DataMember]
        public bool BaseOnPropertySizes { get { return _baseOnPropertySizes; } set { _baseOnPropertySizes = value; } }

        [DataMember]
        public string TinyBaseFormats { get { return _tinyBaseFormats; } set { _tinyBaseFormats = value; } }

        [DataMember]
        public string ViewStyles { get { return _viewStyles; } set { _viewStyles = value; } }

        [DataMember]
        public string TinyTemplateImage { get { return _tinyTemplateImage; } set { _tinyTemplateImage = value; } }

        [DataMember]
        public string TinyTemplateVideo { get { return _tinyTemplateVideo; } set { _tinyTemplateVideo = value; } }

        [DataMember]
        public string TinyTemplateDocument { get { return _tinyTemplateDocument; } set { _tinyTemplateDocument = value; } }

        [DataMember]
        public string ServiceUsername { get { return _serviceUsername; } set { _serviceUsername = value; } }

        [DataMember]
        public string ServicePassword { get { return _servicePassword; } set { _servicePassword = value; } }

        [DataMember]
        public string Username { get { return _userName; } set { _userName = value; } }

        [DataMember]
        public string Password { get { return _password; } set { _password = value; } }

        [DataMember]
        public string ClientId { get { return _clientId; } set { _clientId = value; } }

        [DataMember]
        public string ServiceUrl { get { return _serviceUrl; } set { _serviceUrl = value; } }

        [DataMember]
        public string DeployUrl { get { return _deployUrl; } set { _deployUrl = value; } }

        [DataMember]
        public string UiUrl { get { return _uiUrl; } set { _uiUrl = value; } }

        [DataMember]
        public string VideoStyle { get { return _videoStyle; } set { _videoStyle = value; } }


        [DataMember]
        public string PropertyLabel1 { get { return _propertyLabel1; } set { _propertyLabel1 = value; } }

        [DataMember]
        public string PropertyName1 { get { return _propertyName1; } set { _propertyName1 = value; } }

        [DataMember]
        public string PropertyLabel2 { get { return _propertyLabel2; } set { _propertyLabel2 = value; } }

        [DataMember]
        public string PropertyName2 { get { return _propertyName2; } set { _propertyName2 = value; } }

        [DataMember]
        public string PropertyLabel3 { get { return _propertyLabel3; } set { _propertyLabel3 = value; } }

        [DataMember]
        public string PropertyName3 { get { return _propertyName3; } set { _propertyName3 = value; } }

        [DataMember]
        public string TemplateRegExp { get { return _templateRegExp; } set { _templateRegExp = value; } }

        [DataMember]
        public string TemplateAdditional { get { return _templateAdditional; } set { _templateAdditional = value; } }

        [DataMember]
        public bool RemoveCropping { get { return _removeCropping; } set { _removeCropping = value; } }

        /// <summary>
        /// Any change to the list held here reaches the database only when the whole object is
        /// passed to Save.
        /// </summary>
        [DataMember]
        public string CustomSiteSettingsAsJson { get { return _customSiteSettingsAsJson; } set { _customSiteSettingsAsJson = value; } }

        [DataMember]
        public string CustomPropertySettingsAsJson { get { return _customPropertySettingsAsJson; } set { _customPropertySettingsAsJson = value; } }
        #endregion

        #region Public Methods

        /// <summary>
        /// Set the _teltavioSettings to use, then saves to database
        /// </summary>
        /// <param name="teltavioSettings"></param>
        public static void Save(TeltaVioSettings teltavioSettings)
        {
            // The cache is replaced before the write, so later reads of CurrentTeltaVioSettings
            // return this instance even when SaveTeltaVioSetting throws.
            _teltavioSettings = teltavioSettings;
            // A new factory is made for each call, and no factory state is kept between calls.
            var ddsFactory = new DdsFactory();
            ddsFactory.SaveTeltaVioSetting(_teltavioSettings);
        }
       
        /// <summary>
        /// Deletes the current TeltavioSettings from the database and resets the cached instance
        /// </summary>
        public static void DeleteCurrent()
        {
            // The method acts only on the cached instance. If nothing has been loaded or saved
            // yet, it makes no store call and deletes nothing.
            if (_teltavioSettings != null) {
                var ddsFactory = new DdsFactory();
                ddsFactory.DeleteGeneralSettings(_teltavioSettings);
                // Clearing the cache makes the next read of CurrentTeltaVioSettings query the
                // store again.
                _teltavioSettings = null;
            }
        }

        /// <summary>
        /// Converts and returns the JSON data to a list
        /// </summary>
        /// <returns></returns>
        public List<CustomSiteSetting> GetCustomSiteSettings() {
            // Only null returns early. Every other string, including an empty one, is passed to
            // the deserializer.
            if (CustomSiteSettingsAsJson == null)
                return new List<CustomSiteSetting>();
            
            var siteSettings = (List<CustomSiteSetting>)Util.DeSerializeJsonObject<List<CustomSiteSetting>>(CustomSiteSettingsAsJson);
            // When the deserializer returns null, an empty list is returned instead, so callers
            // never get null.
            return siteSettings??new List<CustomSiteSetting>();
        }

        /// <summary>
        /// Converts and sets the data from the list into JSON
        /// </summary>
        /// <param name="customSiteSettings"></param>
        public void SetSiteSettings(List<CustomSiteSetting> customSiteSettings)
        {
            // This replaces the whole JSON string with the serialized list and does not merge it
            // with the old content.
            CustomSiteSettingsAsJson = Util.SerializeObjectToJson(customSiteSettings);
        }

        /// <summary>
        /// Converts and returns the JSON data to a list
        /// </summary>
        /// <returns></returns>
        public List<CustomPropertySetting> GetCustomPropertySettings()
        {
            // This follows the same path as GetCustomSiteSettings: null JSON or a null
            // deserialization result both produce an empty list.
            if (CustomPropertySettingsAsJson == null)
                return new List<CustomPropertySetting>();

            var p = (List<CustomPropertySetting>)Util.DeSerializeJsonObject<List<CustomPropertySetting>>(CustomPropertySettingsAsJson);
            return p ?? new List<CustomPropertySetting>();
        }

        /// <summary>
        /// Converts and sets the data from the list into JSON
        /// </summary>
        /// <param name="customPropertySettings"></param>
        public void SetPropertySettings(List<CustomPropertySetting> customPropertySettings)
        {
            // As with SetSiteSettings, only the JSON string in memory changes here, and Save must
            // be called to store it.
            CustomPropertySettingsAsJson = Util.SerializeObjectToJson(customPropertySettings);
        }

        /// <summary>
        /// Joins the positive sizes with underscores, in the order 1 to 4. For example, sizes 320,
        /// 0, 768 and 1024 give "320_768_1024", and when all four are zero or less the result is an
        /// empty string. A separator goes before sizes 2 to 4 but not before size 1, so sizes 0,
        /// 480, 0 and 0 give "_480".
        /// </summary>
        public string GetSizeSettings()
        {
            var sizeSettings = "";
            if (SiteSize1 > 0) {
                sizeSettings += SiteSize1;
            }
            if (SiteSize2 > 0) {
                sizeSettings += "_" + SiteSize2;
            }
            if (SiteSize3 > 0) {
                sizeSettings += "_" + SiteSize3;
            }
            if (SiteSize4 > 0) {
                sizeSettings += "_" + SiteSize4;
            }
            return sizeSettings;
        }
        #endregion

        #region Properties


        /// <summary>
        /// Initiate the teltavio settings
        /// </summary>
        public static TeltaVioSettings CurrentTeltaVioSettings
        {
            get
            {
                // This is a lazy load on first access. If GetTeltaVioSetting returns null, the
                // field stays null, so the getter returns null and every later read queries the
                // store again.
                if (_teltavioSettings == null)
                {
                    var ddsFactory = new DdsFactory();
                    _teltavioSettings = ddsFactory.GetTeltaVioSetting();
                }
                return _teltavioSettings;
            }
        }
        #endregion

     
        /// <summary>
        /// One entry per site, stored as a list in CustomSiteSettingsAsJson. SiteId and StartPage
        /// identify the site, and the integer ids refer to folders, deployment sites and templates.
        /// </summary>
        [Serializable]
        public class CustomSiteSetting
        {
            public Guid SiteId { get; set; }
            public ContentReference StartPage { get; set; }
            public string Name { get; set; }
            public int AssetsFolderId { get; set; }
            public bool Active { get; set; }
            public int TeltaVioRootFolderId { get; set; }
            public int TeltaVioDeploymentSiteId { get; set; }
            public int DefaultVideoTemplateId { get; set; }
            public string DefaultViewPath { get; set; }
        }


        /// <summary>
        /// One entry per content type and property pair, stored as a list in
        /// CustomPropertySettingsAsJson. Each entry has a base format, up to five alternative
        /// formats, and Active and Custom flags.
        /// </summary>
        [Serializable]
        public class CustomPropertySetting
        {
            public string ContentTypeName { get; set; }
            public string PropertyName { get; set; }
            public bool Active { get; set; }
            public bool Custom { get; set; }
            public string BaseFormat { get; set; }
            public string AlternativeFormat1 { get; set; }
            public string AlternativeFormat2 { get; set; }
            public string AlternativeFormat3 { get; set; }
            public string AlternativeFormat4 { get; set; }
            public string AlternativeFormat5 { get; set; }
        }
    }
}
