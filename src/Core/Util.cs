/*
 * Holds shared helpers for the module. A reflection scan finds ContentReference properties
 * carrying media attributes and registers their settings with MediaPickerSetting, keyed by the
 * declaring type's short name and the property name. Thin JavaScriptSerializer wrappers turn
 * objects into JSON and back. RootPath is read once from the shell and cached, and ModuleUrlPath
 * builds module URLs from it. The TinyMCE helpers load the default editor settings, change the
 * first toolbar row so it holds exactly one ToolName button, and save them back.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Script.Serialization;
using EPiServer.Core.PropertySettings;
using EPiServer.Editor.TinyMCE;
using EPiServer.Globalization;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using CymeVan.DataAnnotation;
using CymeVan.Models;
using CymeVan.Web;

namespace CymeVan.Core
{
    public class Util
    {
        /// <summary>
        /// Button identifier that is searched for, removed and inserted in the first TinyMCE
        /// toolbar row.
        /// </summary>
        public const string ToolName = "cymevanbtn";

        // Cache the root path during the lifetime of the application
        private static string _rootPath = null;
        /// <summary>
        /// Scans only assemblies already loaded into the AppDomain when it runs. Assemblies loaded
        /// later are not scanned. TeltaVioInitializationModule calls it at startup.
        /// </summary>
        public static void UpdateMediaAttributeData()
        {
            Assembly[] assemblyList = AppDomain.CurrentDomain.GetAssemblies();
            foreach (Assembly assembly in assemblyList)
            {
                Type[] types;
                try
                {
                    // GetTypes throws if any type fails to load. The catch keeps the types that
                    // did load.
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    // Skip the types whose dependencies can't be loaded
                    types = e.Types.Where(t => t != null).ToArray();
                }
                foreach (Type type in types)
                {
                    // Without binding flags, GetMembers returns only public members, so non-public
                    // properties are never registered.
                    MemberInfo[] memberInfo = type.GetMembers();
                    foreach (MemberInfo member in memberInfo)
                    {
                        // Only target AttributeTarget.Property
                        bool hasSupportedType = false;

                        if (member.MemberType == MemberTypes.Property)
                        {
                            var propertyInfo = (PropertyInfo)member;
                            // Matches on the type name alone, ignoring case and namespace.
                            if (propertyInfo != null && propertyInfo.PropertyType.Name.Equals("contentreference", StringComparison.OrdinalIgnoreCase))
                                hasSupportedType = true;
                        }

                        if (hasSupportedType)
                        {
                            // Attributes are looked up with inherit set to true, and only the
                            // first match of each kind is used.
                            object[] formatAttributes = member.GetCustomAttributes(typeof(MediaFormatAttribute), true);
                            if (formatAttributes.Length > 0)
                            {
                                MediaFormatAttribute attribute = (MediaFormatAttribute)formatAttributes[0];
                                bool updateUI = false;
                                MediaPickerSetting.SetMediaProperty(type.Name, member.Name, attribute.GetAsMediaFormat(), updateUI);
                            }

                            object[] uiHintAttributes = member.GetCustomAttributes(typeof(System.ComponentModel.DataAnnotations.UIHintAttribute), true);
                            // The UIHint fallback applies only when there is no
                            // MediaFormatAttribute. It registers a MediaFormat with zero
                            // alternative formats.
                            if (formatAttributes.Length < 1 && uiHintAttributes.Length > 0)
                            {
                                var uiHint = (System.ComponentModel.DataAnnotations.UIHintAttribute)uiHintAttributes[0];
                                if (uiHint.UIHint.Equals(UIHint.TeltaVioMedia, StringComparison.OrdinalIgnoreCase))
                                {
                                    //Set default image if not uses MediaFormatAttribute
                                    Picker.MediaFormat mediaFormat = new Picker.MediaFormat(new Picker.MediaAlternativeFormat[0]);
                                    bool updateUI = false;
                                    MediaPickerSetting.SetMediaProperty(type.Name, member.Name, mediaFormat, updateUI);
                                }
                            }

                            // Settings and filter attributes are checked on their own, so one
                            // property can trigger up to three SetMediaProperty calls.
                            object[] settingAttributes = member.GetCustomAttributes(typeof(UISettingAttribute), true);
                            if (settingAttributes.Length > 0)
                            {
                                UISettingAttribute attribute = (UISettingAttribute)settingAttributes[0];
                                bool updateNow = false;
                                MediaPickerSetting.SetMediaProperty(type.Name, member.Name, attribute.GetAsUISettings(), updateNow);
                            }

                            object[] filterAttributes = member.GetCustomAttributes(typeof(MediaFilterAttribute), true);
                            if (filterAttributes.Length > 0)
                            {
                                MediaFilterAttribute attribute = (MediaFilterAttribute)filterAttributes[0];
                                bool updateUI = false;
                                MediaPickerSetting.SetMediaProperty(type.Name, member.Name, attribute.GetAsMediaFilter(), updateUI);
                            }
                        }

                    }
                }
            }
        }

        public static string SerializeObjectToJson(Object toSerialize)
        {
            JavaScriptSerializer ser = new JavaScriptSerializer();
            return ser.Serialize(toSerialize);
        }

        /// <summary>
        /// Returns null for null input. The result is typed Object, so callers must cast it to T.
        /// </summary>
        public static Object DeSerializeJsonObject<T>(String jsonObject)
        {
            if (jsonObject == null)
                return null;

            JavaScriptSerializer ser = new JavaScriptSerializer();
            return ser.Deserialize<T>(jsonObject);
        }

        /// <summary>
        /// Returns the base path to the protected ClientResources folder
        /// </summary>
        public static string RootPath
        {
            get
            {
                // The value is read on first access and kept for the application's lifetime. If it
                // comes back null, it is read again on the next access.
                if (_rootPath == null)
                {
                   
                    _rootPath = EPiServer.Shell.Paths.ProtectedRootPath;
                }

                return _rootPath;
            }
        }

        public static string ModuleUrlPath(string urlSegment)
        {
            // Assumes RootPath ends with a slash. If RootPath were "/x/", then "Views" gives
            // "/x/CymeVan/Views".
            return string.Format("{0}CymeVan/{1}", RootPath, urlSegment);

          

        }

        #region TinyMce Editor
        /// <summary>
        /// Remove Teltavio tool from Tinymce editor
        /// </summary>
        /// <param name="settingsRepository"></param>
        /// <param name="tinyMceSettings"></param>
        private static void RemoveTeltaVioToolFromTinyEditor(PropertySettingsRepository settingsRepository, TinyMCESettings tinyMceSettings)
        {
            // Only the first toolbar row is edited. If there are no rows or no settings, nothing
            // changes.
            if (tinyMceSettings != null && tinyMceSettings.ToolbarRows.Count > 0)
            {
                // Remove drops one occurrence per call, so the loop runs until every duplicate is
                // gone.
                while (tinyMceSettings.ToolbarRows[0].Buttons.Contains(ToolName))
                {
                    tinyMceSettings.ToolbarRows[0].Buttons.Remove(ToolName);
                }
            }
        }
        /// <summary>
        /// Remove teltavio tool from tiny mce editor
        /// </summary>
        public static void RemoveTeltaVioToolFromTinyEditor()
        {
            var settings = ServiceLocator.Current.GetInstance<PropertySettingsRepository>();
            var settingsData = settings.GetDefault(typeof(TinyMCESettings));
            var tinyMceSettings = settingsData.PropertySettings as TinyMCESettings;
            RemoveTeltaVioToolFromTinyEditor(settings, tinyMceSettings);
            // Saves the settings even when they were not TinyMCESettings and nothing was removed.
            settings.Save(settingsData);
        }

        /// <summary>
        /// Add teltavio tool to tinymce editor
        /// </summary>
        public static void AddTeltaVioToolToTinyEditor()
        {
            var settings = ServiceLocator.Current.GetInstance<PropertySettingsRepository>();
            var settingsData = settings.GetDefault(typeof(TinyMCESettings));
            var tinyMceSettings = settingsData.PropertySettings as TinyMCESettings;
            // Removing the button first means repeated calls leave exactly one button.
            RemoveTeltaVioToolFromTinyEditor(settings, tinyMceSettings);
            if (tinyMceSettings != null && tinyMceSettings.ToolbarRows.Count > 0)
            {
                
                // For ["bold","media","link"], index is 1 and the button goes in at 2, giving
                // ["bold","media","cymevanbtn","link"]. Without "media", the button is appended at
                // the end.
                int index = tinyMceSettings.ToolbarRows[0].Buttons.IndexOf("media");

                if (index >= 0)
                    tinyMceSettings.ToolbarRows[0].Buttons.Insert(index + 1, ToolName);
                else
                    tinyMceSettings.ToolbarRows[0].Buttons.Add(ToolName);

                settings.Save(settingsData);
            }
        }
        #endregion
    }
}
