/*
 * When the stored settings have responsive light switched on, each page requires two scripts: a
 * data script under the file name that TeltaVioVPP provides, and a library script at a fixed path.
 */
using System.Web;
using EPiServer.Core;

using EPiServer.Framework.Web.Resources;
using EPiServer.Web;
using CymeVan.Models;
using CymeVan.VPP;

namespace CymeVan.Initialization
{
	[ClientResourceRegister]
	public class ClientResourceRegister : PageClientResourceRegister
	{
		protected override void RegisterResources(IRequiredClientResourceList requiredResources, HttpContextBase context, PageData pageData)
		{
			// The first read of CurrentTeltaVioSettings loads the settings from the store, so this
			// check may cause one database read.
			if (TeltaVioSettings.CurrentTeltaVioSettings.ResponsiveLightActive) {
				requiredResources.Require(TeltaVioVPP.ResponsiveLightJsFileName, null, "TeltaVioResponsiveLightData", ClientResourceType.Script, null, 0, false);
				requiredResources.Require("/Util/teltavio/js/TeltaVioResponsiveLight-1.0.js", null, "TeltaVioResponsiveLight", ClientResourceType.Script, null, 0, false);
			}
		}
	}
}
