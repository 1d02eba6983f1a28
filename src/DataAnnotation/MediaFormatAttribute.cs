using System;
using CymeVan.Core;
using CymeVan.Core.Picker;

namespace CymeVan.DataAnnotation
{
    /// <summary>
    /// The formats the picker offers for a property, e.g. [MediaFormat("!Small:@w100:@w250;!Medium:@w200:@w350")]
    /// (the format string that MediaManager.GetMediaFormat reads).
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class MediaFormatAttribute : Attribute
    {
        private readonly string _formats;

        /// <summary>
        /// The string is only stored here. MediaManager parses it when GetAsMediaFormat is called.
        /// </summary>
        public MediaFormatAttribute(string formats)
        {
            _formats = formats;
        }

        public MediaFormat GetAsMediaFormat()
        {
            return MediaManager.GetMediaFormat(_formats);
        }
    }
}
