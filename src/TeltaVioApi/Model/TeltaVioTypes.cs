using RestSharp.Deserializers;

namespace CymeVan.TeltaVioApi.Model {
    public class TokenResponse {

		[DeserializeAs(Name = "access_token")]
		public string AccessToken { get; set; }
	}

    public class Template {

		[DeserializeAs(Name = "id")]
		public int Id { get; set; }

		[DeserializeAs(Name = "name")]
		public string Name { get; set; }
	}

	/// <summary>
	/// An alternative format of a media, published by an image template
	/// </summary>
    public class DeploymentFile {

		[DeserializeAs(Name = "imagetemplateId")]
		public int ImageTemplateId { get; set; }

		/// <summary>
		/// The file name of the published format
		/// </summary>
		[DeserializeAs(Name = "remoteFile")]
		public string RemoteFile { get; set; }
	}

    public class MimeType {

		[DeserializeAs(Name = "imagetemplate")]
		public bool Imagetemplate { get; set; }

		[DeserializeAs(Name = "videotemplate")]
		public bool Videotemplate { get; set; }

		/// <summary>
		/// Such as image, video or document
		/// </summary>
		[DeserializeAs(Name = "classification")]
		public string Classification { get; set; }
	}
}
