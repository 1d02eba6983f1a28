/*
 * Static file and HTTP helpers: path parts through System.IO.Path, an HTTP GET that returns the
 * response stream or null, and a MIME type lookup in the Windows registry.
 */
using System;
using System.IO;
using System.Net;
using Microsoft.Win32;



namespace CymeVan.Core
{

    public class SystemIO
    {
        public static string GetExtension(string path)
        {
            return Path.GetExtension(path);
        }

        public static string GetFileNameWithoutExtension(string path)
        {
            return Path.GetFileNameWithoutExtension(path);
        }

        /// <summary>
        /// Returns null if the request throws a WebException, if the URL is malformed, or if the
        /// declared length is larger than maxLength. A response with no declared length reports -1,
        /// so it passes the check whenever maxLength is not negative.
        /// </summary>
        public static Stream LoadMedia(string url, string mimeType = null, int maxLength = int.MaxValue)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                request.ContentType = mimeType;
                request.UserAgent = "Mozilla/4.0+(compatible;+MSIE+5.01;+Windows+NT+5.0";
                var response = (HttpWebResponse)request.GetResponse();

                if (maxLength < response.ContentLength)
                {
                    response.Close();
                    return null;
                }
                return response.GetResponseStream();
            }
            catch (WebException)
            {
                return null;
            }
            catch (UriFormatException)
            {
                return null;
            }
        }


        /// <summary>
        /// Reads the "Content Type" value of the extension's key under HKEY_CLASSES_ROOT, so the
        /// result depends on what the machine has registered. With no such key or value,
        /// application/octet-stream is kept.
        /// </summary>
        public static string MimeType(string Filename)
        {
            string mime = "application/octet-stream";
            string ext = GetExtension(Filename).ToLower();
            using (RegistryKey rk = Registry.ClassesRoot.OpenSubKey(ext))
            {
                if (rk != null && rk.GetValue("Content Type") != null)
                    mime = rk.GetValue("Content Type").ToString();
            }
            return mime;
        }
    }
}
