/*
 * Keeps a process-wide registry of picker settings, one entry per content type and property pair,
 * with names matched without regard to case. The SetMediaProperty overloads fill an entry part by
 * part and Get reads it back. Every access to the shared list holds a lock on the list itself, and
 * readers get either one entry or a snapshot copy of the list. Because entries are shared objects,
 * Clone gives a caller its own copy of the formats, UI settings and filter to change, and ToJson
 * serializes an entry for the picker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using CymeVan.Core.Picker;

namespace CymeVan.Core
{
    /// <summary>
    /// The picker's settings for a property of a content type (formats, UI settings and media filter).
    /// The properties are registered from their attributes at start (Util.UpdateMediaAttributeData).
    /// </summary>
    public class MediaPickerSetting : ICloneable
    {
        /// <summary>
        /// Shared by all threads and also used as the lock object, so any code that reads or
        /// changes the list locks it first.
        /// </summary>
        private static readonly List<MediaPickerSetting> _propertySettingCollection = new List<MediaPickerSetting>();

        public MediaPickerSetting()
        {
            // Only the formats start non-null; UISettings and MediaFilter stay null until a
            // SetMediaProperty overload sets them.
            MediaFormat = new MediaFormat();
        }

        public string ContentTypeName { get; set; }
        public string PropertyName { get; set; }
        public string PageUrl { get; set; }
        public string Host { get; set; }
        public MediaFormat MediaFormat { get; set; }
        public UISettings UISettings { get; set; }
        public MediaFilter MediaFilter { get; set; }

        /// <summary>
        /// All registered properties
        /// </summary>
        public static List<MediaPickerSetting> PropertySettingCollection
        {
            get
            {
                lock (_propertySettingCollection)
                {
                    // ToList copies the list under the lock, so callers can enumerate while others
                    // register; the entries are still the registered objects, so changing one
                    // changes the registry.
                    return _propertySettingCollection.ToList();
                }
            }
        }

        /// <summary>
        /// The registered settings of a property, or null
        /// </summary>
        public static MediaPickerSetting Get(string contentTypeName, string propertyName)
        {
            lock (_propertySettingCollection)
            {
                // Names are compared ordinally, ignoring case, so Get("startpage", "MAINMEDIA")
                // finds the entry registered as StartPage and MainMedia; no match gives null.
                return _propertySettingCollection.FirstOrDefault(s =>
                    string.Equals(s.ContentTypeName, contentTypeName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(s.PropertyName, propertyName, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Replaces only the formats; the UI settings and filter of an existing entry stay as they
        /// were, so the three overloads can run in any order for one property.
        /// </summary>
        public static void SetMediaProperty(string contentTypeName, string propertyName, MediaFormat mediaFormat, bool updateUI)
        {
            GetOrAdd(contentTypeName, propertyName).MediaFormat = mediaFormat;
        }

        public static void SetMediaProperty(string contentTypeName, string propertyName, UISettings uiSettings, bool updateUI)
        {
            GetOrAdd(contentTypeName, propertyName).UISettings = uiSettings;
        }

        public static void SetMediaProperty(string contentTypeName, string propertyName, MediaFilter mediaFilter, bool updateUI)
        {
            GetOrAdd(contentTypeName, propertyName).MediaFilter = mediaFilter;
        }

        private static MediaPickerSetting GetOrAdd(string contentTypeName, string propertyName)
        {
            // The lock spans both the lookup and the add, and Get takes the same lock again, which
            // a monitor allows on the same thread; without the outer lock, two threads could both
            // miss and add duplicate entries.
            lock (_propertySettingCollection)
            {
                var setting = Get(contentTypeName, propertyName);
                if (setting == null)
                {
                    setting = new MediaPickerSetting { ContentTypeName = contentTypeName, PropertyName = propertyName };
                    _propertySettingCollection.Add(setting);
                }
                return setting;
            }
        }

        /// <summary>
        /// A copy whose formats, UI settings and filter can be changed without changing the registered ones
        /// </summary>
        public object Clone()
        {
            // MemberwiseClone copies the name strings and the three references; the steps below
            // replace each non-null part with a new object, so edits to the clone don't reach the
            // registered entry, and a null part stays null.
            var clone = (MediaPickerSetting)MemberwiseClone();
            // Each template becomes a new MediaAlternativeFormat with a cloned AlternativeFormat
            // array, so changing a format string on the clone leaves the registered template
            // untouched.
            if (MediaFormat != null)
                clone.MediaFormat = new MediaFormat(MediaFormat.MediaTemplates
                    .Select(t => new MediaAlternativeFormat(t.Name, t.DisplayName, (string[])t.AlternativeFormat.Clone())).ToArray());
            if (UISettings != null)
                clone.UISettings = new UISettings { HideCropping = UISettings.HideCropping };
            if (MediaFilter != null)
                clone.MediaFilter = new MediaFilter { RootFolderId = MediaFilter.RootFolderId, DeploymentSiteId = MediaFilter.DeploymentSiteId, SearchText = MediaFilter.SearchText };
            return clone;
        }

        /// <summary>
        /// The settings as the picker reads them
        /// </summary>
        public string ToJson()
        {
            // JavaScriptSerializer writes the public instance properties, including the nested
            // formats, UI settings and filter; parts never set come out as null.
            return new JavaScriptSerializer().Serialize(this);
        }
    }

    /// <summary>
    /// Holds a single flag, which UISettingAttribute.GetAsUISettings builds from the attribute and
    /// Clone copies.
    /// </summary>
    public class UISettings
    {
        public bool HideCropping { get; set; }
    }
}
