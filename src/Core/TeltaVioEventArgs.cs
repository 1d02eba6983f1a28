/*
 * Event data for one TeltaVio media item: its ids, media object, format templates, picker setting
 * and crop information, together with the content and media folder they relate to.
 */
using System;
using System.Collections.Generic;
using EPiServer.Core;
using CymeVan.Core.Picker;
using CymeVan.Models;

namespace CymeVan.Core
{
    public class TeltaVioEventArgs : EventArgs
    {
        public int TeltaVioMediaId { get; set; }
        public int TeltaVioObjectId { get; set; }
        public List<FormatTemplate> FormatTemplates { get; set; }
        public IQBankMedia TeltaVioMedia { get; set; }
        public ContentReference CurrentContentReference { get; set; }
        public ContentReference CurrentMediaFolder { get; set; }
        public MediaPickerSetting MediaPickerSetting { get; set; }
        public MediaInformation MediaInformation { get; set; }
    }
}
