/*
 * Parses and writes crop settings for media. CroppingSettings reads x, y, width and height from a
 * bracketed crop segment of a template string. MediaInformation turns those values back into a
 * crop template or a JSON string. Both directions use the invariant culture, so decimals always
 * use a dot.
 */
using System.Globalization;
using System.Linq;
using EPiServer.Core;

namespace CymeVan.Core.Picker
{
    public class CroppingSettings
    {
        public float W;
        public float H;
        public float X;
        public float Y;
        public bool Locked;
        public CroppingSettings(string template)
        {
            X = 0;
            Y = 0;
            W = 0;
            H = 0;
            Locked = false;

            // For example, "@img[crop:10,20,300,200]" gives "crop:10,20,300,200]". Cutting at ']'
            // and splitting on ',' and ':' yields "crop","10","20","300","200", so X=10, Y=20,
            // W=300 and H=200.
            var templates = template.Split('[');
            var cropTemplate = templates.Where(c => c.StartsWith("crop", System.StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
            if (cropTemplate != null)
            {
                var cropTemplateValues = cropTemplate.Split(']')[0].Split(new char[] { ',', ':' });
                // Each value is read only if its position exists. A failed TryParse writes 0, so
                // missing or malformed numbers end up as zero.
                if (cropTemplateValues.Length > 1)
                    float.TryParse(cropTemplateValues[1], NumberStyles.Float, CultureInfo.InvariantCulture, out X);
                if (cropTemplateValues.Length > 2)
                    float.TryParse(cropTemplateValues[2], NumberStyles.Float, CultureInfo.InvariantCulture, out Y);
                if (cropTemplateValues.Length > 3)
                    float.TryParse(cropTemplateValues[3], NumberStyles.Float, CultureInfo.InvariantCulture, out W);
                if (cropTemplateValues.Length > 4)
                    float.TryParse(cropTemplateValues[4], NumberStyles.Float, CultureInfo.InvariantCulture, out H);
            }

        }
    }
    public class MediaInformation
    {
        public int ContentId { get; set; }
        public CroppingSettings Cropping { get; set; }
        public int OriginalMedia { get; set; }

        /// <summary>
        /// Used when cropping to keep aspect ratio when toggeling between lock, sent from the browser
        /// </summary>
        public int OriginalMediaWidth { get; set; }

        public string CroppingAsTemplate()
        {
            // A crop that is all zero counts as no crop and gives an empty string.
            if (Cropping != null && (Cropping.H != 0 || Cropping.W != 0 || Cropping.X != 0 || Cropping.Y != 0))
            {
                return string.Format(CultureInfo.InvariantCulture, "[crop:{0},{1},{2},{3}]", Cropping.X, Cropping.Y, Cropping.W, Cropping.H);
            }
            return string.Empty;
        }

        public string ToJson()
        {

            // Without Cropping, the JSON still holds a Crop object, with all four values zero.
            var x = 0f;
            var y = 0f;
            var w = 0f;
            var h = 0f;
            if (Cropping != null)
            {
                x = Cropping.X;
                y = Cropping.Y;
                w = Cropping.W;
                h = Cropping.H;
            }


            return string.Format(CultureInfo.InvariantCulture, "{{ \"ContentId\":{0},\"OriginalMedia\":{1},\"Crop\": {{ \"x\": {2}, \"y\": {3}, \"w\": {4}, \"h\": {5}  }}, \"OriginalImageWidth\": {6} }}",
                ContentId, OriginalMedia, x, y, w, h, OriginalMediaWidth);

        }
    }
}
