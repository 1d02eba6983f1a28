/*
 * Plain data holders for the media picker. One is a filter by root folder, deployment site and
 * search text. The other is a set of named alternative formats, each with a display name and an
 * array of format strings.
 */
namespace CymeVan.Core.Picker
{
    public class MediaFilter
    {
        public int RootFolderId { get; set; }
        public int DeploymentSiteId { get; set; }
        public string SearchText { get; set; }
    }

    public class MediaFormat
    {
        private readonly MediaAlternativeFormat[] _mediaTemplates;

        /// <summary>
        /// The default constructor sets an empty array, so MediaTemplates is not null unless the
        /// other constructor is given null.
        /// </summary>
        public MediaFormat()
        {
            _mediaTemplates = new MediaAlternativeFormat[0];
        }

        public MediaFormat(MediaAlternativeFormat[] mediaTemplates)
        {
            _mediaTemplates = mediaTemplates;
        }

        public MediaAlternativeFormat[] MediaTemplates
        {
            get
            {
                return _mediaTemplates;
            }
        }
    }

    /// <summary>
    /// The data transfer object
    /// </summary>
    public class MediaAlternativeFormat
    {
        public MediaAlternativeFormat(string name, string displayName, string[] formats)
        {
            Name = name;
            DisplayName = displayName;
            AlternativeFormat = formats;
        }

        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string[] AlternativeFormat { get; set; }
    }
}
