/*
 * Keeps a running text log for the shared IceLink session. The constructor writes a joining line,
 * OnAppearing attaches handlers for incoming messages, joins and leaves, and OnDisappearing
 * detaches the same three. Each handler posts its append to the main thread, because Xamarin.Forms
 * views are changed there. Typed messages go out through the shared context and are also written
 * locally.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace valrevan.WebCam
{
	public partial class TextChat : ContentPage
	{
		/// <summary>
		/// Chat page for the current IceLink session. It subscribes to the shared context's events
		/// while it is shown, so a page that was left is released and its handlers stop.
		/// </summary>
		public TextChat ()
		{
			InitializeComponent ();

            // SessionId and Name are read once at construction, so the line shows the values set
            // before the page was built. Later changes are not reflected here.
            textLog.Text += string.Format("Joining {0} as \"{1}\".\n", IceLinkContext.Instance.SessionId, IceLinkContext.Instance.Name);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            IceLinkContext.Instance.MessageReceived += Instance_MessageReceived;
            IceLinkContext.Instance.PeerJoined += Instance_PeerJoined;
            IceLinkContext.Instance.PeerLeft += Instance_PeerLeft;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            IceLinkContext.Instance.MessageReceived -= Instance_MessageReceived;
            IceLinkContext.Instance.PeerJoined -= Instance_PeerJoined;
            IceLinkContext.Instance.PeerLeft -= Instance_PeerLeft;
        }

        /// <summary>
        /// Called by the context with the leaving peer's name. The append is posted to the main
        /// thread and runs there later, not inside this call.
        /// </summary>
        private void Instance_PeerLeft(string p)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                textLog.Text += string.Format("{0} has left.\n", p);
            }
            );
        }

        private void Instance_PeerJoined(string p)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                textLog.Text += string.Format("{0} has joined.\n", p);
            }
            );
        }

        private void Instance_MessageReceived(object sender, MessageReceivedArgs e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                WriteMessage(e.Name, e.Message);
            }
            );
        }

        /// <summary>
        /// Runs on the main thread: it is reached through BeginInvokeOnMainThread or from the
        /// button handler.
        /// </summary>
        private void WriteMessage(string name, string message)
        {
            textLog.Text += string.Format("{0}: {1}\n", name, message);
        }

        private void Button_Clicked(object sender, EventArgs e)
        {
            var message = textMessage.Text;
            // The entry is cleared before the check, so whitespace-only input is discarded as well
            // as not sent.
            textMessage.Text = string.Empty;
            if (!string.IsNullOrWhiteSpace(message))
            {
                IceLinkContext.Instance.WriteLine(message);
                // The local echo is labelled "Me" rather than the context's Name.
                WriteMessage("Me", message);
            }
        }
    }
}
