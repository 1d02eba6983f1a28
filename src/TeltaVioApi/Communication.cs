using System;
using RestSharp;
using RestSharp.Authenticators;

namespace CymeVan.TeltaVioApi {
    /// <summary>
    /// Contains information about header and potentionally logic about the service.
    /// Information shared by all services.
    /// 
    /// Is the parent class of all services
    /// </summary>
    public abstract class Communication {
        private RestClient client;

		/// <summary>
		/// Each service gets its own client bound to apiAddress. The authenticator applies to every
		/// request it executes.
		/// </summary>
		internal Communication(string apiAddress, OAuth2Authenticator authenticator) {
		    client = new RestClient(new Uri(apiAddress));
            client.Authenticator = authenticator;
		}

	    internal T Execute<T>(RestRequest request) where T : new() {
		    IRestResponse<T> response = client.Execute<T>(request);
		    // Only a response with ErrorException set throws. An error status without an exception
		    // returns Data unchecked, which may be default.
		    if (response.ErrorException != null) {
		        const string message = "Error retrieving response.  Check inner details for more info.";
		        throw new ApplicationException(message, response.ErrorException);
		    }
		    return response.Data;
		}

	    internal OAuth2Authenticator OAuth2Authenticator
	    {
	        get
	        {
	            // Null when the authenticator is not an OAuth2Authenticator.
	            return client == null ? null : client.Authenticator as OAuth2Authenticator;
	        }
	    }
    }
}
