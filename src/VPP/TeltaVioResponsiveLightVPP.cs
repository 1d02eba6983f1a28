/*
 * Intercepts ASP.NET virtual path lookups for the TinyMCE plugin script and its button image, and
 * for scripts under /Util/teltavio/js/. It rewrites those paths to locations under Util.RootPath.
 * GetVppFilePath does the matching for both FileExists and GetFile, and it returns null for every
 * path it does not handle, which are then passed to the previous provider. Only the responsive
 * light data file is served by this provider's own TeltaVioFile, while the other rewritten paths
 * are read through the previous provider.
 */
using System;
using System.Linq;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Blobs;
using EPiServer.Framework.Cache;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using EPiServer.Web.Routing;
using log4net;
using CymeVan.Core;

namespace CymeVan.VPP
{
    public class TeltaVioVPP : System.Web.Hosting.VirtualPathProvider
    {
        public const string ResponsiveLightJsFileName = "/Util/teltavio/js/TeltaVioResponsiveLightData.js";

        public static void AppInitialize()
        {
        }

        /// <summary>
        /// Any path that GetVppFilePath maps is reported as existing without checking the rewritten
        /// target.
        /// </summary>
        public override bool FileExists(string virtualPath)
        {
            if (GetVppFilePath(virtualPath) != null)
            {
                return true;
            }

            // For other situations, simply return the result from the base class.
            return Previous.FileExists(virtualPath);
        }

        /// <summary>
        /// Rewritten paths other than the responsive light data file fall through to
        /// Previous.GetFile with the new path, so the previous provider serves them.
        /// </summary>
        public override System.Web.Hosting.VirtualFile GetFile(string virtualPath)
        {
            var vppFilePath = GetVppFilePath(virtualPath);
            if (vppFilePath != null)
            {
                virtualPath = vppFilePath;
                if (virtualPath.Equals(ResponsiveLightJsFileName, StringComparison.Ordinal))
                {
                    return new TeltaVioFile(virtualPath, this);
                }
            }
            // For other situations, simply return the result from the base class.
            return Previous.GetFile(virtualPath);
        }


        private string GetVppFilePath(string virtualPath)
        {
            // Is this a request meant for us?
            if (virtualPath.StartsWith("/util/Editor/", StringComparison.Ordinal) || virtualPath.StartsWith("/Util/Editor/",StringComparison.Ordinal))
            {
                _log.Debug("Found '/util/Editor' or '/Util/Editor/'");
                if (virtualPath.EndsWith("/cymevan/editor_plugin.js", StringComparison.Ordinal))
                {
                    _log.DebugFormat("Replacing '/Util/Editor/tinymce/plugins/cymevan' in '{0}' with '{1}{2}'", virtualPath, Util.RootPath, "CymeVan/TinyPlugin");
                    // "/util/" is first normalized to "/Util/" so the single replace matches
                    // either case. For example,
                    // "/util/Editor/tinymce/plugins/cymevan/editor_plugin.js" becomes RootPath +
                    // "CymeVan/TinyPlugin/editor_plugin.js".
                    virtualPath = virtualPath.Replace("/util/", "/Util/").Replace("/Util/Editor/tinymce/plugins/cymevan", Util.RootPath  + "CymeVan/TinyPlugin");
                    //Hack - why is not lowercase url used? vpp configured for lowercase?: /util/Editor/tinymce/plugins/cymevan/editor_plugin.js => /ClientResources/Scripts/
                    virtualPath = virtualPath.Replace("/util/", "/Util/").Replace("/Util/Editor/tinymce/plugins/cymevan", Util.RootPath + "CymeVan/TinyPlugin");
                    return virtualPath;
                }
                if (virtualPath.EndsWith("/cymevan/img/teltavio.png", StringComparison.Ordinal))
                {
                    //Image for the tinymce button
                    _log.DebugFormat("Replacing '/Util/Editor/tinymce/plugins/cymevan' in '{0}' with '{1}{2}'", virtualPath, Util.RootPath, "CymeVan/TinyPlugin");
                    virtualPath = virtualPath.Replace("/util/", "/Util/").Replace("/Util/Editor/tinymce/plugins/cymevan", Util.RootPath  + "CymeVan/TinyPlugin");
                    return virtualPath;
                }
            }
            else if (virtualPath.StartsWith("/Util/teltavio/js/", StringComparison.Ordinal))
            {
                _log.Debug("Found '/Util/teltavio/js/'");
                // StartsWith, not Equals, is used here, so the path is returned unchanged. GetFile
                // then serves TeltaVioFile only on an exact match.
                if (virtualPath.StartsWith(ResponsiveLightJsFileName, StringComparison.Ordinal))
                {
                    _log.Debug("Found '/Util/teltavio/js/TeltaVioResponsiveLightData.js'");
                    return virtualPath;
                }
                _log.DebugFormat("Replacing 'CymeVan/ClientResources/Scripts/' in '{0}' with '{1}{2}'", virtualPath, Util.RootPath, "CymeVan/ClientResources/Scripts/");
                //Hack - why is not lowercase url used? vpp configured for lowercase?: /util/teltavio/js/qbankresponsivelight.js => /ClientResources/Scripts/
                virtualPath = virtualPath.Replace("/util/", "/Util/").Replace("/Util/teltavio/js/", Util.RootPath + "CymeVan/ClientResources/Scripts/");
                return virtualPath;
            }
            // Null tells the callers that the path is not handled here and must go to the previous
            // provider.
            return null;
        }

        private static ILog _log = LogManager.GetLogger(typeof(TeltaVioVPP));
	}
}
