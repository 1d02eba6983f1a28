/*
 * REST store that returns a thumbnail URL for a content ID along with the caller's widget ID, so
 * the client can match each answer to its widget.
 */
using System.Web;
using EPiServer.Core;
using EPiServer.Shell.Services.Rest;
using CymeVan.Core;

namespace CymeVan.Stores
{
    [RestStore("qbankmediastore")]
    public class MediaStore : RestControllerBase
    {

        public RestResult Get(string widgetId, int id)
        {
			string url = "";
            // An id of zero or less, or any exception while building the URL, leaves Url empty.
            if (id > 0)
            {
                try 
                {
                    var contentReference = new ContentReference(id);
					url = AssetsManager.GetUrl(contentReference) + "/thumbnail";
                }
                catch{}
            }
                
            return Rest(new MediaData { Url = url, WidgetId = widgetId });
        }

        private struct MediaData
        {
            public string Url { get; set; }

            public string WidgetId { get; set; }
        }
    }
}
