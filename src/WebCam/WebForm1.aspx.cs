/*
 * Code-behind page whose load handler runs no code on any request.
 */
using System;

namespace webcam
{
	public class WebForm1 : System.Web.UI.Page
	{
		protected void Page_Load(object sender, EventArgs e)
		{

		}
	}
}
