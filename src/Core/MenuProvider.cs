/*
 * Adds one TeltaVio entry to the EPiServer shell menu. It links to the module's
 * TeltaVioMenuItem.aspx resource and is offered only to users with edit access.
 */
using System.Collections.Generic;
using EPiServer.Security;
using EPiServer.Shell;
using EPiServer.Shell.Navigation;

namespace CymeVan.Core
{
    [MenuProvider]
    public class MenuProvider : IMenuProvider
    {
        public IEnumerable<MenuItem> GetMenuItems()
        {
            var teltavio = new UrlMenuItem("TeltaVio", "/global/cms/qbankadmin", Paths.ToResource("CymeVan", "TeltaVioMenuItem.aspx"))
            {
                IsAvailable = request => PrincipalInfo.HasEditAccess,
                SortIndex = 10
            };

            return new MenuItem[] { teltavio };
        }
    }
}
