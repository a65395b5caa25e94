using System;
using System.Web;

namespace webcam
{
    public class setImg : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            using (System.Drawing.Image image = System.Drawing.Image.FromStream(context.Request.InputStream))
            using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(image))
            {
                // Name is local time down to ten-thousandths of a second and a unique suffix, so two requests in the
                // same tick get different names.
                string strFileName = DateTime.Now.ToString("yyyyMMddHHmmssffff") + "_" + Guid.NewGuid().ToString("N") + ".jpg";
                bmp.Save(context.Server.MapPath("~/Uploads/" + strFileName), System.Drawing.Imaging.ImageFormat.Jpeg);
                // Returned without a leading slash, so the page resolves it relative to its own URL.
                context.Response.Write("Uploads/" + strFileName);
            }
        }
        /// <summary>
        /// False makes ASP.NET create a new handler for each request.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }
}
