using System;
using System.Web;

namespace webcam
{
    public class setImg : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            var stream = context.Request.InputStream;
            using (System.Drawing.Image gContent = System.Drawing.Image.FromStream(stream))
            using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(gContent))
            {
                // Name is local time down to ten-thousandths of a second and a unique suffix, so two requests in the
                // same tick get different names.
                string strPath = DateTime.Now.ToString("yyyyMMddHHmmssffff") + "_" + Guid.NewGuid().ToString("N") + ".jpg";
                string drawPath = context.Server.MapPath("~/Uploads/" + strPath);
                bmp.Save(drawPath, System.Drawing.Imaging.ImageFormat.Jpeg);
                // Returned without a leading slash, so the page resolves it relative to its own URL.
                string imgPath = "Uploads/" + strPath;
                context.Response.Write(imgPath);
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
