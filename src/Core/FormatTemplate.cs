/*
 * Pairs a base template with a download template. The download template is taken from a "template"
 * query value of a download URL when that value starts with '@'. Otherwise it stays equal to the
 * base template.
 */
using System;
using System.Linq;

namespace CymeVan.Core
{
    public class FormatTemplate
    {
        public FormatTemplate()
        {
            BaseTemplate = string.Empty;
            DownloadTemplate = string.Empty;
        }

        public FormatTemplate(string baseTemplate, string downloadUrl)
        {
            BaseTemplate = baseTemplate;
            DownloadTemplate = baseTemplate;

            if (!string.IsNullOrEmpty(downloadUrl))
            {
                // For example, "/get?id=5&template=@thumb" splits into "/get", "id=5" and
                // "template=@thumb". The value "@thumb" then becomes DownloadTemplate. Any key
                // beginning with "template" matches, and only the first such piece is read.
                var urlParts = downloadUrl.Split(new char[] { '?', '&' });
                var templatePart = urlParts.Where(p => p.StartsWith("template", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                if (!string.IsNullOrEmpty(templatePart))
                {
                    var templateValues = templatePart.Split('=');
                    if (templateValues.Length > 1 && templateValues[1].Length > 0 && templateValues[1][0] == '@')
                        DownloadTemplate = templateValues[1];
                }
            }
        }

        public string BaseTemplate { get; set; }
        public string DownloadTemplate { get; set; }
    }
}
