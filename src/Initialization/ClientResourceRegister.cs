using System.Collections.Generic;
using System.Web;
using EPiServer.Core;

using EPiServer.Framework.Web.Resources;
using EPiServer.Web;
using CymeVan.Models;

namespace CymeVan.Initialization
{
	[ClientResourceRegister]
	public class ClientResourceRegister : PageClientResourceRegister
	{
		protected override void RegisterResources(IRequiredClientResourceList requiredResources, HttpContextBase context, PageData pageData)
		{
			if (TeltaVioSettings.CurrentTeltaVioSettings.ResponsiveLightActive) {
				requiredResources.Require("/Util/teltavio/js/TeltaVioResponsiveLightData.js", (string)null, "TeltaVioResponsiveLightData", ClientResourceType.Script, (IEnumerable<string>)null, 0, false);
				requiredResources.Require("/Util/teltavio/js/TeltaVioResponsiveLight-1.0.js", (string)null, "TeltaVioResponsiveLight", ClientResourceType.Script, (IEnumerable<string>)null, 0, false);
			}
		}
	}
}
