using System.Collections.Generic;
using RestSharp;
using RestSharp.Deserializers;

namespace CymeVan.TeltaVioApi.Model {
    /// <summary>
    /// Each property is filled from the JSON key named in its DeserializeAs attribute, not from the
    /// C# name.
    /// </summary>
    public class Media : RestResponse{

		/// <summary>
		/// Internal ID that identifies the "main object" such as an image
		/// </summary>
		[DeserializeAs(Name="objectId")]
		public int ObjectId { get; set; }

		/// <summary>
		/// Internal ID that identifies the content (jpg, png, ...)
		/// </summary>
		[DeserializeAs(Name = "mediaId")]
		public int MediaId { get; set; }

		/// <summary>
		/// The name of the media
		/// </summary>
		[DeserializeAs(Name = "name")]
		public string Name { get; set; }

		/// <summary>
		/// The media file (without path information)
		/// </summary>
		[DeserializeAs(Name = "fileName")]
		public string FileName { get; set; }

		/// <summary>
		/// Width and height, such as 1024x768 for an image or 1280x720x30p for a video
		/// </summary>
		[DeserializeAs(Name = "dimensions")]
		public string Dimensions { get; set; }

		/// <summary>
		/// Extra properties like title or media-type
		/// </summary>
		[DeserializeAs(Name = "metaData")]
		public List<string> MetaData { get; set; }

		/// <summary>
		/// Used when meta concept like Image or Documents is used in the system
		/// </summary>
		[DeserializeAs(Name = "propertySets")]
		public List<PropertySet> PropertySets { get; set; }

		/// <summary>
		/// Used to find an alternative format of the media
		/// </summary>
		[DeserializeAs(Name = "deployedFiles")]
		public List<DeploymentFile> DeployedFiles { get; set; }

		/// <summary>
		/// The key is all lowercase, "mimetype", unlike the camelCase keys around it.
		/// </summary>
		[DeserializeAs(Name = "mimetype")]
		public MimeType MimeType { get; set; }

		/// <summary>
		/// The ID of the object that replaced this media
		/// </summary>
		[DeserializeAs(Name = "replacedBy")]
		public int ReplacedBy { get; set; }

		/// <summary>
		/// When the key is missing, this stays false and ReplacedBy stays 0.
		/// </summary>
		[DeserializeAs(Name = "deleted")]
		public bool Deleted { get; set; }
	}

    /// <summary>
    /// A named group of properties, listed per media in PropertySets.
    /// </summary>
    public class PropertySet {
		[DeserializeAs(Name = "id")]
		public int Id { get; set; }

		[DeserializeAs(Name = "name")]
		public string Name { get; set; }

		[DeserializeAs(Name = "properties")]
		public List<Property> Properties { get; set; }
	}

	public class Property {

		/// <summary>
		/// A property's name and system name come from its PropertyType. Property itself only holds
		/// the value.
		/// </summary>
		[DeserializeAs(Name = "propertyType")]
		public PropertyType PropertyType { get; set; }

		[DeserializeAs(Name = "value")]
		public string Value { get; set; }
	}

	public class PropertyType {

		[DeserializeAs(Name = "id")]
		public int Id { get; set; }

		[DeserializeAs(Name = "name")]
		public string Name { get; set; }

		[DeserializeAs(Name = "systemName")]
		public string SystemName { get; set; }
	}

    /// <summary>
    /// Carries the PropertyType names and the Property value in one object. It has no DeserializeAs
    /// names, so it is not filled from responses.
    /// </summary>
    public class MediaPropertyData {

        public string Name { get; set; }
        public string SystemName { get; set; }
        public string Value { get; set; }
    }
}
