/*
 * Extends the partial-view search paths of each registered BuildManagerViewEngine so that partial
 * views are also looked up in the module's Views/Shared folder under Util.RootPath.
 */
using System.Collections.Generic;
using System.Web.Mvc;
using System.Linq;

namespace CymeVan.Core
{
    public class TeltaVioViewEngine
    {
        public static void AddDisplayTemplateLocation()
        {
            foreach (IViewEngine ie in ViewEngines.Engines)
            {
                var viewEngine = ie as BuildManagerViewEngine;
                if (viewEngine != null)
                {
                    //Use VPP to serve the shared folder
                    var partialFormats = new List<string>(viewEngine.PartialViewLocationFormats);

                    // Extra paths are added only to engines that already search some views/shared
                    // folder. The match ignores case.
                    bool found = false;
                    foreach (string s in partialFormats)
                        if (s.ToLower().Contains("views/shared"))
                            found = true;

                    if (found)
                    {
                        foreach (string s in viewEngine.FileExtensions)
                        {
                            // Adds one format per engine file extension. For "cshtml" it yields
                            // "~" + RootPath + "cymevan/Views/Shared/{0}.cshtml", and the engine
                            // fills {0} with the view name.
                            var virtualViewPath = "~" + Util.RootPath + "cymevan/Views/Shared/{0}." + s;
                            partialFormats.Add(virtualViewPath);
                        }
                    }

                    // The list is a copy, so it must be written back or the additions are lost.
                    viewEngine.PartialViewLocationFormats = partialFormats.ToArray();
                }
            }
        }
    }
}
