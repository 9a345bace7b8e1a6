// Stand-ins for the two System.Web web-part types that Mono's System.Web lacks.
using System.Web.UI;

namespace System.Web.UI.WebControls.WebParts
{
    public class WebPartManager
    {
        /** the manager registered on the page, or null: the stand-in page registers none */
        public static WebPartManager GetCurrentWebPartManager(Page page)
        {
            return page.Items[typeof(WebPartManager)] as WebPartManager;
        }
    }

    /** marks the method through which a web part takes a provider's connection */
    [AttributeUsage(AttributeTargets.Method)]
    public class ConnectionConsumerAttribute : Attribute
    {
        public ConnectionConsumerAttribute(string displayName)
        {
        }
    }
}
