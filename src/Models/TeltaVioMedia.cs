/*
 * Stores an externally sourced media item as CMS media, keeping its TeltaVio identifiers,
 * per-format blobs and two JSON lists (format templates and property data) in string properties.
 * The Get and Set pairs round-trip those lists through JavaScriptSerializer, and a null list is
 * written as an empty string that reads back as an empty list. MediaType is derived from two
 * template flags. IsAllMediaUpdated combines MediaType with the stored format list to decide
 * whether every expected blob and the thumbnail are present.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web.Script.Serialization;
using EPiServer.Core;
using EPiServer.DataAnnotations;
using EPiServer.Framework.DataAnnotations;
using CymeVan.Core;
using CymeVan.TeltaVioApi.Model;

namespace CymeVan.Models
{
	/// <summary>
	/// TeltaVioMedia is a media type used by TeltaVio for saving external media
	/// </summary>
	[ContentType(
		GUID = "aee3bf54-cbc6-4eba-a839-2b70a0876d90")]
	[MediaDescriptor(ExtensionString = "jpg")]
	public class TeltaVioMedia : MediaData, IQBankMedia, IContentImage
	{
		private const string TabFormats = "Format";
		/// <summary>
		/// Shared Description that tells editors not to change a property, reused by many of the
		/// attributes below.
		/// </summary>
		private const string InternalNote = "Internal data - don´t change it!";

		[Display(Order = 100, Description = InternalNote)]
		public virtual int TeltaVioMediaId { get ; set; }

		[Display(Order = 105, Description = InternalNote)]
		public virtual int TeltaVioObjectId { get; set; }
        
        [Display(Order = 110, Description = InternalNote)]
        public virtual string OriginalName { get; set; }

        [Display(Order = 120, Description = InternalNote)]
        public virtual string OriginalSize { get; set; }

        [Display(Order = 130, Description = InternalNote)]
		public virtual string FormatsAsJson { get; set; }

        [Display(Order = 140, Description = InternalNote)]
        public virtual string PropertiesAsJson { get; set; }

        [Display(Order = 150, Description = "Indicates if the media has a need for an update.")]
        public virtual int UpdateRetryLeft { get; set; }

        [Display(Order = 155, Description = "The numeber of update attempts.")]
        public virtual System.DateTime UpdateRetryTime { get; set; }

        [Editable(false)]
        [Display(Order = 160, Description = "If this property is marked it indicates that one or more of the media formats could not be created.")]
        public virtual bool MediaUpdateProblem { get; set; }

        [Display(Order = 170, Description = InternalNote)]
        public virtual string ExternalSource { get; set; }

        [Display(Order = 180, Description = "This is the Responsive Light settings applied when the media was created.")]
        public virtual string SizeInfo { get; set; }

        [Display(Order = 190, Description = InternalNote)]
        public virtual bool Imagetemplate { get; set; }

        [Display(Order = 200, Description = InternalNote)]
        public virtual bool Videotemplate { get; set; }

		[ScaffoldColumn(true)]
		[Editable(false)]
		[Display(GroupName = TabFormats, Order = 500)]
		public override EPiServer.Framework.Blobs.Blob Thumbnail { get; set; }

		/// <summary>
		/// Overridden only to attach the Format tab, read-only and scaffold attributes; both
		/// accessors delegate straight to the base blob. In IsAllMediaUpdated this blob stands for
		/// format index 0.
		/// </summary>
		[Editable(false)]
		[Display(GroupName = TabFormats, Order = 505)]
		[ScaffoldColumn(true)]
		public override EPiServer.Framework.Blobs.Blob BinaryData {
			get {
				return base.BinaryData;
			}
			set {
				base.BinaryData = value;
			}

		}

		/// <summary>
		/// Format1 to Format9 hold format indexes 1 to 9 of the list from GetMediaFormats. A list
		/// longer than ten entries has no blob for the extra entries, and IsAllMediaUpdated ignores
		/// them.
		/// </summary>
		[Display(GroupName = TabFormats, Order = 510)]
		[Editable(false)]
		public virtual EPiServer.Framework.Blobs.Blob Format1 { get; set; }

		[Editable(false)]
		[Display(GroupName = TabFormats, Order = 520)]
		public virtual EPiServer.Framework.Blobs.Blob Format2 { get; set; }

		[Editable(false)]
		[Display(GroupName = TabFormats, Order = 530)]
		public virtual EPiServer.Framework.Blobs.Blob Format3 { get; set; }

		[Editable(false)]
		[Display(GroupName = TabFormats, Order = 540)]
		public virtual EPiServer.Framework.Blobs.Blob Format4 { get; set; }

		[Editable(false)]
		[Display(GroupName = TabFormats, Order = 550)]
		public virtual EPiServer.Framework.Blobs.Blob Format5 { get; set; }

		[Editable(false)]
		[Display(GroupName = TabFormats, Order = 560)]
		public virtual EPiServer.Framework.Blobs.Blob Format6 { get; set; }

		[Editable(false)]
		[Display(GroupName = TabFormats, Order = 570)]
		public virtual EPiServer.Framework.Blobs.Blob Format7 { get; set; }

		[Editable(false)]
		[Display(GroupName = TabFormats, Order = 580)]
		public virtual EPiServer.Framework.Blobs.Blob Format8 { get; set; }

		[Editable(false)]
		[Display(GroupName = TabFormats, Order = 590)]
		public virtual EPiServer.Framework.Blobs.Blob Format9 { get; set; }

		[Ignore]
		public MediaManager.MediaType MediaType
		{
			get
			{
				// Imagetemplate is checked first, so a media with both flags set counts as an
				// image, and one with neither flag set is a document.
				if (Imagetemplate) return MediaManager.MediaType.Image;
				if (Videotemplate) return MediaManager.MediaType.Video;
				return MediaManager.MediaType.Document;
			}
		}

		[Ignore]
		public string SizeInfoExtension
		{
			get
			{
				var sizeInfo = "";

                // NOTE: if settings has been changed, the saved MediaFormats will vary from the settings.
                if (TeltaVioSettings.CurrentTeltaVioSettings.BaseOnPropertySizes)
				    sizeInfo = !string.IsNullOrEmpty(SizeInfo) ? SizeInfo : "";
                else
                    sizeInfo = TeltaVioSettings.CurrentTeltaVioSettings.GetSizeSettings();


                // With BaseOnPropertySizes the sizes stored on this media are used, otherwise the
                // current global settings are used. A non-empty value is appended after ?sizes= to
                // form a query string, and an empty value yields an empty string, so nothing is
                // appended to the URL.
                return !string.IsNullOrEmpty(sizeInfo) ? string.Format("?sizes={0}", sizeInfo) : "";
			}
		}

		/// <summary>
		/// Gets the Media Formats that has been saved at the time of creation, 
		/// that returns the definition of what formats was set as available.
		/// This will not alway mirror the the settings that is active at time of rendering.
		/// </summary>
		public List<FormatTemplate> GetMediaFormats()
		{
			// An empty string, which is also what SetMediaFormats writes for null, means no
			// formats.
			if (string.IsNullOrEmpty(FormatsAsJson))
				return new List<FormatTemplate>();

			JavaScriptSerializer serializer = new JavaScriptSerializer();
			var result = new List<FormatTemplate>();
            try
            {
                // If deserialization throws, the exception is swallowed and the empty list created
                // above is returned, so callers get the same result for malformed JSON as for no
                // formats.
                result = serializer.Deserialize<List<FormatTemplate>>(FormatsAsJson);
            }
            catch { }
			return result;
		}

		public void SetMediaFormats(List<FormatTemplate> mediaFormats)
		{
			JavaScriptSerializer serializer = new JavaScriptSerializer();
			FormatsAsJson = mediaFormats == null ? "" : serializer.Serialize(mediaFormats);
		}

        public List<MediaPropertyData> GetPropertyDataCollection()
        {
            if (string.IsNullOrEmpty(PropertiesAsJson))
                return new List<MediaPropertyData>();

            JavaScriptSerializer serializer = new JavaScriptSerializer();           
            // Unlike GetMediaFormats there is no catch here, so malformed JSON in PropertiesAsJson
            // throws to the caller.
            return serializer.Deserialize<List<MediaPropertyData>>(PropertiesAsJson);
        }

        public void SetPropertyDataCollection(List<MediaPropertyData> propertyDataCollection)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            PropertiesAsJson = propertyDataCollection == null ? "" : serializer.Serialize(propertyDataCollection);
        }

		/// <summary>
		/// Returns true only when no expected blob is counted as missing and Thumbnail is set, so
		/// videos and documents also need a thumbnail to count as updated.
		/// </summary>
		public bool IsAllMediaUpdated()
		{
			int numberNotLoaded = 0;

			// Videos only have an external source, no media to update.
			if (MediaType == MediaManager.MediaType.Video)
				numberNotLoaded = string.IsNullOrEmpty(ExternalSource) ? 1 : 0;
			else if (MediaType == MediaManager.MediaType.Document)
				numberNotLoaded = 0;
			else
			{
				var mediaFormats = GetMediaFormats();
				if (mediaFormats != null)
				{
					for (int i = 0; i < mediaFormats.Count; i++)
					{
						// Index 0 maps to BinaryData and indexes 1 to 9 map to Format1 to Format9.
						// For example, with three formats where BinaryData and Format1 are set but
						// Format2 is null, one blob counts as missing and the method returns
						// false.
						switch (i)
						{
							case 0:
								if (BinaryData == null) numberNotLoaded++;
								break;
							case 1:
								if (Format1 == null) numberNotLoaded++;
								break;
							case 2:
								if (Format2 == null) numberNotLoaded++;
								break;
							case 3:
								if (Format3 == null) numberNotLoaded++;
								break;
							case 4:
								if (Format4 == null) numberNotLoaded++;
								break;
							case 5:
								if (Format5 == null) numberNotLoaded++;
								break;
							case 6:
								if (Format6 == null) numberNotLoaded++;
								break;
							case 7:
								if (Format7 == null) numberNotLoaded++;
								break;
							case 8:
								if (Format8 == null) numberNotLoaded++;
								break;
							case 9:
								if (Format9 == null) numberNotLoaded++;
								break;
						}
					}
				}
			}

			if (numberNotLoaded == 0 && Thumbnail != null)
				return true;

			return false;
		}
	}
}
