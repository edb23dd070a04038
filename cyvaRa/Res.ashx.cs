/*
 * Passes each request to a new ResourceCompression instance, which writes the response, and
 * reports that the handler can be reused.
 */
using System.IO.Compression;
using System.Web;
using cyvaRa.Core;

namespace cyvaRa
{
    public class Res : IHttpHandler
    {
        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            ResourceCompression _ResourceCompression = new ResourceCompression();

            _ResourceCompression.ProcessRequest(context);
        }
    }
}
