/*
 * Code-behind for a shell page. In PreInit it sets the UI culture from the current user's profile
 * and picks the shell Site.master. The markup can read InfoUrl, which is the configured UI
 * address, and AuthUrl, which points to the account settings JSON with a freshly requested access
 * token.
 */
using System;
using System.Web.UI;
using EPiServer.Configuration;
using CymeVan.TeltaVioApi;
using CymeVan.Models;
using EPiServer.Shell;
using EPiServer.Globalization;
using EPiServer.Personalization;

namespace CymeVan
{
    public class TeltaVioMenuItem : Page
    {
        protected string AuthUrl
        {
            get
            {
                //Authorize
                var api = new Api(TeltaVioSettings.CurrentTeltaVioSettings.Username,
                                  TeltaVioSettings.CurrentTeltaVioSettings.Password);
                // A new token is requested on every read of AuthUrl, using the configured username
                // and password.
                var tokenResponse = api.GetAccessToken();
                // The path is appended directly, so UiUrl must end with a slash.
                return TeltaVioSettings.CurrentTeltaVioSettings.UiUrl + "api/accounts/settings.json?access_token=" +
                       tokenResponse.AccessToken;
            }
        }

        protected string InfoUrl
        {
            get
            { 
                return TeltaVioSettings.CurrentTeltaVioSettings.UiUrl;
            }
        }

        /// <summary>
        /// The master page can only be changed during PreInit or earlier, so it and the culture are
        /// set before the base call.
        /// </summary>
        protected override void OnPreInit(EventArgs e)
        {
            //Set the Language
            string lang = EPiServerProfile.Current.Language;
            UserInterfaceLanguage.Instance.SetCulture(lang);
                
            // Set master page
            MasterPageFile = EPiServer.Shell.Paths.ToShellResource("Views/Shared/Site.master");

            base.OnPreInit(e);
        }
    }
}
