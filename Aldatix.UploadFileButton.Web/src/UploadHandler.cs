/*
 * Reads a query parameter on each uploaded chunk, then lets the base handler save the chunk
 * unchanged.
 */
using _341147_UploadExample.Web;

namespace Aldatix.UploadFileButton.Web
{
    public class UploadHandler : SampleUploadHandler
    {
        public override bool SaveChunkData(string filePath, long position, byte[] buffer, int contentLength, out int savedBytes)
        {
            string param = this.GetQueryParameter("MyParameter");

            // The success flag and savedBytes both come from the base save.
            return base.SaveChunkData(filePath, position, buffer, contentLength, out savedBytes);
        }
    }
}
