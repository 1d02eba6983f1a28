using System;
using System.Collections.Generic;
using RestSharp;
using RestSharp.Authenticators;
using CymeVan.Models;
using CymeVan.TeltaVioApi.Model;

namespace CymeVan.TeltaVioApi {
    /// <summary>
    /// The TeltaVio media service at the ServiceUrl of the settings.
    /// Signs in with the given account when created (password grant with the ClientId)
    /// and calls the service with that access token.
    /// </summary>
    public class Api : Communication {
        private readonly TokenResponse _token;

        public Api(string username, string password)
            : this(new Authentication().RequestAccessToken(username, password)) {
        }

        private Api(TokenResponse token)
            : base(TeltaVioSettings.CurrentTeltaVioSettings.ServiceUrl, new BearerAuthenticator(token.AccessToken ?? string.Empty)) {
            _token = token;
        }

        /// <summary>
        /// The access token this API signed in with
        /// </summary>
        public TokenResponse GetAccessToken() {
            return _token;
        }

        /// <summary>
        /// Gets a media with its properties, mime type and deployed files
        /// </summary>
        public Media GetMedia(int mediaId) {
            return Execute<Media>(new RestRequest("v1/media/" + mediaId, Method.GET));
        }

        /// <summary>
        /// Gets the image templates of the media bank
        /// </summary>
        public List<Template> Templates() {
            return Execute<List<Template>>(new RestRequest("v1/templates", Method.GET));
        }

        /// <summary>
        /// The download URL of a media, converted by a template (an empty template downloads the original).
        /// The template stands as it is in the query, so that FormatTemplate reads it back from the URL.
        /// </summary>
        public static string GetMediaUrl(int mediaId, string template) {
            string url = TeltaVioSettings.CurrentTeltaVioSettings.ServiceUrl.TrimEnd('/') + "/v1/media/" + mediaId + "/download";
            return string.IsNullOrEmpty(template) ? url : url + "?template=" + template.Replace("#", "%23");
        }

        private class BearerAuthenticator : OAuth2Authenticator {
            internal BearerAuthenticator(string accessToken)
                : base(accessToken) {
            }

            protected override Parameter GetAuthenticationParameter(string accessToken) {
                return new Parameter("Authorization", "Bearer " + accessToken, ParameterType.HttpHeader);
            }
        }

        private class Authentication : Communication {
            internal Authentication()
                : base(TeltaVioSettings.CurrentTeltaVioSettings.ServiceUrl, null) {
            }

            internal TokenResponse RequestAccessToken(string username, string password) {
                var request = new RestRequest("oauth2/token", Method.POST);
                request.AddParameter("grant_type", "password");
                request.AddParameter("client_id", TeltaVioSettings.CurrentTeltaVioSettings.ClientId ?? string.Empty);
                request.AddParameter("username", username ?? string.Empty);
                request.AddParameter("password", password ?? string.Empty);
                return Execute<TokenResponse>(request);
            }
        }
    }
}
