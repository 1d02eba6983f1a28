/*
 * Declares the contract for a content item that is also an EPiServer image and carries the state
 * of a media asset fetched from the external TeltaVio bank. The contract covers the bank's ids for
 * the asset, its original name and size, its properties as a list and as JSON, and the size it was
 * downloaded at. It also covers retry state for updates that failed and up to nine stored format
 * blobs, with their descriptions as JSON. Implementations and callers are not shown here.
 */
using System;
using System.Collections.Generic;
using EPiServer.Core;
using EPiServer.Framework.Blobs;
using CymeVan.Core;
using CymeVan.TeltaVioApi.Model;

namespace CymeVan.Models
{
    public interface IQBankMedia : IContentImage
    {
        //Save TeltaVio Ids
        int TeltaVioMediaId { get; set; }
        int TeltaVioObjectId { get; set; }

        //Save information about the media
        string OriginalName { get; set; }
        string OriginalSize { get; set; }
        /// <summary>
        /// The get and set pair exposes the properties as a typed list, alongside the same data
        /// held as a JSON string in PropertiesAsJson.
        /// </summary>
        List<MediaPropertyData> GetPropertyDataCollection();
        void SetPropertyDataCollection(List<MediaPropertyData> propertyDataCollection);
        string PropertiesAsJson { get; set; }

        bool Imagetemplate { get; set; }
        bool Videotemplate { get; set; }

        //Original sizeInfo this media was downloaded as
        string SizeInfo { get; set; }
        string SizeInfoExtension { get; }

        string ExternalSource { get; set; }

        //Updatestatus
        bool MediaUpdateProblem { get; set; }
        /// <summary>
        /// Read together with MediaUpdateProblem, these hold how many update attempts remain and
        /// when the next attempt may run.
        /// </summary>
        int UpdateRetryLeft { get; set; }
        DateTime UpdateRetryTime { get; set; }

        MediaManager.MediaType MediaType { get; }

        //used for the JS data structure
        string FormatsAsJson { get; set; }
        /// <summary>
        /// There are nine fixed blob slots, Format1 to Format9, so at most nine stored formats fit
        /// on one media item.
        /// </summary>
        Blob Format1 { get; set; }
        Blob Format2 { get; set; }
        Blob Format3 { get; set; }
        Blob Format4 { get; set; }
        Blob Format5 { get; set; }
        Blob Format6 { get; set; }
        Blob Format7 { get; set; }
        Blob Format8 { get; set; }
        Blob Format9 { get; set; }

        object GetValue(string name);

        bool IsAllMediaUpdated();
        List<FormatTemplate> GetMediaFormats();
        void SetMediaFormats(List<FormatTemplate> mediaFormats);
    }

}
