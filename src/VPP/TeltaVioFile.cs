/*
 * Virtual file whose Open builds a small JavaScript snippet in memory that defines
 * teltavioSizeSettings from the current settings. Any path other than the ResponsiveLight script
 * name opens as null.
 */
using System;
using System.Web;
using System.Web.Hosting;
using System.Text;
using System.IO;
using CymeVan.Models;

namespace CymeVan.VPP
{
    public class TeltaVioFile : VirtualFile
    {
        private string _path;
        public TeltaVioFile(string moduleFilePath, TeltaVioVPP provider)
            : base(moduleFilePath)
        {
            _path = moduleFilePath.ToLower();
        }
        public override Stream Open()
        {
            Stream stream = new MemoryStream();
            if (_path.Equals(TeltaVioVPP.ResponsiveLightJsFileName, StringComparison.OrdinalIgnoreCase))
            {
                UTF8Encoding encoding = new UTF8Encoding();
                var data = encoding.GetBytes("var teltavioSizeSettings = null;");

                if (!TeltaVioSettings.CurrentTeltaVioSettings.BaseOnPropertySizes)
                {
                    // The global size string is embedded, in single quotes, only when sizes are
                    // not taken from each media's own properties. Otherwise the variable stays
                    // null.
                    data = encoding.GetBytes(string.Format("var teltavioSizeSettings = '{0}';", TeltaVioSettings.CurrentTeltaVioSettings.GetSizeSettings()));
                }
                stream.Write(data, 0, data.Length);
                // Rewound so the reader starts at the first byte rather than at the end position
                // left by Write.
                stream.Seek(0, SeekOrigin.Begin);
                return stream;
            }
            else
            {
                return null;
            }
        }
    }
}
