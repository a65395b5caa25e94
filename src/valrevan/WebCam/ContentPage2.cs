using Xamarin.Forms;

namespace valrevan.WebCam {
    public class ContentPage2 : Xamarin.Forms.ContentPage {
        private volatile bool close = false;
        private System.Timers.Timer closeTimer;
        /// <summary>
        /// The back press is always consumed. The page pops either when the 500 ms one-shot timer
        /// elapses or immediately on a second press within that window.
        /// </summary>
        protected override bool OnBackButtonPressed() {
            if (closeTimer == null) {
                closeTimer = new System.Timers.Timer(500);
                closeTimer.AutoReset = false;
                closeTimer.Elapsed += (o, e) => {
                    // Elapsed runs on a thread-pool thread, so the check and the navigation run on
                    // the UI thread, where a second press clears close: only one of them pops.
                    Device.BeginInvokeOnMainThread(async () => {
                        if (close) {
                            close = false;
                            await Navigation.PopAsync();
                        }
                    });
                };
            }

            if (!close) {
                closeTimer.Start();
                close = true;
                return true;
            } else {
                closeTimer.Stop();
                Device.BeginInvokeOnMainThread(async () => {
                    await Navigation.PopAsync();
                });

                close = false;
                return true;
            }
        }
    }
}
