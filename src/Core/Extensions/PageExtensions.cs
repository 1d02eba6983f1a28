using System.Web.UI;
using EPiServer.Framework.Localization;
using EPiServer.ServiceLocation;

namespace CymeVan.Core.Extensions
{
    public static class PageExtensions
    {
        /// <summary>
        /// Returns the text of a language key (e.g. "/admin/teltavio/assetsfoldermissing") in the current UI language.
        /// </summary>
        public static string Translate(this Page page, string key)
        {
            return ServiceLocator.Current.GetInstance<LocalizationService>().GetString(key);
        }
    }
}
