/*
 * Relays camera messages, device info, options, thumbnails and zoom commands between the devices
 * of one group through a SignalR hub, and turns hub callbacks into .NET events. Queued sends go
 * through SendMessage into a shared list guarded by lock(this). A single background loop, started
 * by StartSendThread, sends the head of that list and keeps resending it until a callback
 * registered in InitEndpoints removes it as answered. Those callbacks also clear the volatile
 * sleep flag, so the loop moves on without waiting out its full pause. ConnectAsync must run
 * first: it fills GroupName, which the send methods pass as the group, and starts the connection.
 * Thumbnails and zoom commands skip the queue and are sent directly.
 */
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using valrevan.WebCam;
using System;
using System.Collections.Generic;
using System.Net.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Xamarin.Essentials;

namespace valrevan.WebCam
{
    /// <summary>
    /// One instance owns one hub connection and one outgoing queue. The queue, the send loop and
    /// the hub callbacks all synchronise on the instance itself through lock(this) and Monitor, so
    /// outside code that locks this object would contend with them.
    /// </summary>
    public class SignalRService
    {
        /// <summary>
        /// These events are raised from hub callbacks in InitEndpoints, so subscribers run on
        /// whatever thread the SignalR client delivers callbacks on, not necessarily the UI thread.
        /// </summary>
        public event EventHandler<ZoomInfo> OnZoom;
        public event EventHandler<Thumb> OnThumb;
        public event EventHandler<CamMessage> OnCamMessage;
        public event EventHandler<DeviceInfo> OnDeviceInfo;
        public event EventHandler<DeviceInfo> OnUpdateConnectionState;
        public event EventHandler<GlobalOptions> OnGlobalOptions;
        /// <summary>
        /// Raised with null arguments after every connection state change and during ConnectAsync,
        /// including on each failed two-second email poll. Listeners should re-read ConnectionState
        /// rather than expect data in the arguments.
        /// </summary>
        public event EventHandler OnUpdateConnectionStateMyDevice;

        /// <summary>
        /// Substring that a server certificate subject must contain for ValidateServerCertificate
        /// to skip the known-root check.
        /// </summary>
        const string CONNECTION_ServerName = "relayhost.example";
        /// <summary>
        /// Default hub address, used only when TELBENO_SIGNALR_URL is not set.
        /// </summary>
        const string CONNECTION_URL = "https://www.relayhost.example:443/";


        readonly HubConnection connection;
        readonly IHubProxy camHubProxy;
        /// <summary>
        /// Outgoing queue shared by SendMessage, the send loop and the acknowledgement handlers,
        /// and always accessed under lock(this). The loop only peeks at its head. Entries leave
        /// only when a matching response arrives, when the size cap in SendMessage drops them, or
        /// when Stop clears the list.
        /// </summary>
        List<MessageR> listMessageR;
        public const string PUBKEYTelbenoCamServer1 = "3082020A0282020100D705D71FDECC20F3F30EF9A8F89BDD2683365C883F629D36E7446BAD4097F309ABBB075FE4D3D015312972A97B3DE4057A9A336D490F2E06ECA6EE92392BD9EDF5CFBFDEAEAC767656E9D6EFF97E2B6E3A4AD634C26D8906A8775BAD5DCC7F7D1338E1A4939CFC813147DAA9E5440B9DB01E8C42A6F975E039C224757490298E10D9DB4F2818851AD09F0CC1A037DEEC3E14703CA531B270E7A72586FFDA4762B2184F82766E8CF3670DC39A76B6EA9F2AAC46573DE5C360C4E2231FB9C23F7CB9031216E4CA81A459896CB61E36CB8F7FA5E4F8917CB395C462B9C600C6BC3F81870D22D1CFA6ABCB557CB0690179901B171B2769388FB560B6A6F7185DBC963DD51FC08DA0385E07EFE2508785BF835D032AD1AF801B4BE086E14A360CA93A1DDB7EF20B89B44F1F5E1615BE0B277A491106D6C71BA01C855BBA40B5FCFE3AD55A0F3C47CC554FF88E58F883C9C8F67A6192BB6AFCD068AA4E4170545BA925C180C783670B382EB610C9D8C96A49E6ECC8DB4787D781ED61D3133E6DA1D0ED73C57ED986D1C4D94D7E37947F79BFAD966237E042A6BAFBCE9B44198FD3895C814A44E41A015E5AE95CC8B915C6D2ECE168BEFCF9AD7337C6E08F4521308E20A928DC5E9CBDCC3CDBAF9A1E733C5D14D228EBFA9C5FAA60FA0DD486F0581C8B3C2D88D0B561ED6DD9F096EBEACEDF55DF969959CCF7D12AC690AA36240F1EE70203010001";


        /// <summary>
        /// Group passed by every send method. ConnectAsync sets it to the Drive account email and
        /// Stop clears it. The private send helpers throw when it is empty, and the send loop
        /// catches that and retries.
        /// </summary>
        public string GroupName { get; set; }
        /// <summary>
        /// Cap used by SendMessage. The check is Count &gt; 10 before adding, so once full the list
        /// settles at 11 entries.
        /// </summary>
        public const int maxMsgsPerDevice = 10;
        /// <summary>
        /// Non-null while the send loop is meant to run. connection_Closed uses it to decide
        /// whether to reconnect, and StopSendThread sets it back to null.
        /// </summary>
        Task sendThread = null;
        CancellationTokenSource sendThreadTs;
        /// <summary>
        /// Loop exit flag, read at the end of each loop pass. StopSendThread sets it and pulses the
        /// monitor, so a loop blocked in Monitor.Wait wakes up to see it.
        /// </summary>
        bool abortThread = false;
        /// <summary>
        /// Set by the loop before its post-send pause and cleared by acknowledgement handlers on
        /// hub threads. It is volatile so that the loop's polling sees the change.
        /// </summary>
        volatile bool sleep = false;

        /// <summary>
        /// Reports Disconnected when no connection object exists. SendZoomAsync and SendThumbAsync
        /// use this to skip sends silently while not connected.
        /// </summary>
        public ConnectionState ConnectionState
        {
            get
            {
                if (connection != null)
                    return connection.State;
                else
                    return ConnectionState.Disconnected;
            }
        }


        /// <summary>
        /// Lets at most one zoom invoke be in flight; zoom calls that arrive meanwhile are dropped,
        /// not queued.
        /// </summary>
        bool sendZoomBusy = false;

        /// <summary>
        /// Builds the connection and proxy but does not connect; ConnectAsync starts the
        /// connection.
        /// </summary>
        public SignalRService()
        {
            // TELBENO_SIGNALR_URL points the hub connection at another server, e.g. one on this machine.
            connection = new HubConnection(System.Environment.GetEnvironmentVariable("TELBENO_SIGNALR_URL") ?? CONNECTION_URL);

            // These handlers are attached once per instance. connection_Closed and
            // connection_Reconnected drive the reconnect behaviour.
            connection.StateChanged += connection_StateChanged;
            connection.ConnectionSlow += connection_ConnectionSlow;
            connection.Reconnecting += connection_Reconnecting;
            connection.Reconnected += connection_Reconnected;
            connection.Closed += connection_Closed;

            // All Invoke and On calls go through this proxy, so the name must match the hub name
            // on the server.
            camHubProxy = connection.CreateHubProxy("CamHub");

            // Callbacks are registered before the connection is first started, so messages that
            // arrive right after Start already reach a handler.
            InitEndpoints();

            listMessageR = new List<MessageR>();
        }

        /// <summary>
        /// Changes process-wide ServicePointManager settings. The TLS version and the validation
        /// callback therefore apply to every connection in the process that uses
        /// ServicePointManager, not only the hub. ConnectAsync calls this before each Start.
        /// </summary>
        static public void SetupCertificatePinningCheck()
        {
            // Enable TLS 1.2 connections
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate;
        }
         /// <summary>
         /// Returns false to reject the TLS connection. A certificate whose subject contains
         /// CONNECTION_ServerName passes when the platform reported no policy errors. Any other
         /// certificate also needs no policy errors, and the last element of its chain must carry a
         /// public key that DropboxCertHelper lists as a known root. Example: a certificate for
         /// another host with a valid chain but an unlisted top certificate is rejected.
         /// </summary>
         private static bool ValidateServerCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if ((certificate?.Subject).IndexOf(CONNECTION_ServerName) == -1)
            {
                if (sslPolicyErrors != SslPolicyErrors.None)
                    return false;
                else
                {
                    // Only the public key of the top chain element is compared, not the leaf
                    // certificate's key.
                    return Dropbox.Api.DropboxCertHelper.IsKnownRootCertPublicKey(chain.ChainElements[chain.ChainElements.Count - 1].Certificate.GetPublicKeyString());
                }
            }
            if (sslPolicyErrors != SslPolicyErrors.None)
                return false;

            return true;
        }

        // StartAsync bekommt vom GoogleDrive die email, diese wird für SignalR benötigt
        public async Task<bool> ConnectAsync(bool eMailAddress)
        {
            try
            {
                // When eMailAddress is true, the code blocks until Drive reports a non-empty
                // email, polling every two seconds and notifying state listeners on each miss.
                // There is no attempt limit, so it does not return while Drive keeps answering
                // empty. When false, as in the reconnect from connection_Closed, the current
                // GroupName is kept.
                if (eMailAddress)
                {
                    string email = null;
                    await Task.Run(async () =>
                    {
                        while (true)
                        {
                            email = await DriveService.Instance.GetEMailAndIsConnectStateAndFreeSpaceAsync();
                            if (!string.IsNullOrEmpty(email))
                                break;
                            else
                            {
                                OnUpdateConnectionStateMyDevice?.Invoke(this, null);
                                ServiceFunctions.LogWriteLine("StartAsync email from drive is null, no connection");
                                ServiceFunctions.Sleep(2000);
                            }
                        }
                    });
                    GroupName = email;
                }

                ServiceFunctions.LogWriteLine("StartAsync start, State: " + connection.State.ToString());

                // The client reports an error when a hub callback blocks message processing for
                // longer than these five seconds.
                connection.DeadlockErrorTimeout = new TimeSpan(0, 0, 5);

                // Set up before Start so the TLS handshake for this connection already goes
                // through the validation callback.
                SetupCertificatePinningCheck();
                await connection.Start();

                ServiceFunctions.LogWriteLine("StartAsync State: " + connection.State.ToString());
                OnUpdateConnectionStateMyDevice?.Invoke(this, null);

                // The state can still be something other than Connected after Start completes.
                // Only on Connected is a DeviceInfoRequest queued. SendMessage puts it at the
                // head, and its reply in deviceInfoResponse then queues JoinGroup.
                if (connection.State == ConnectionState.Connected)
                {
                    SendMessage(new DeviceInfoRequest { deviceName = App.Instance.MyDeviceInfo.deviceName });
                    return true;
                }
                else
                    return false;
            }
            catch (System.Exception ex)
            {
                // Any failure, including from the Drive poll or Start, is logged and reported as
                // false rather than thrown.
                ServiceFunctions.LogWriteLine("StartAsync Error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The send loop is stopped first so sendThread is already null when the connection closes;
        /// connection_Closed then sees no loop and does not reconnect. The connection stop runs on
        /// a background task with a one-second timeout, so this returns without waiting for it.
        /// Queued messages are discarded.
        /// </summary>
        public void Stop()
        {
            try
            {
                ServiceFunctions.LogWriteLine("StopAsync groupName: " + GroupName);

                StopSendThread();

                Task.Run(() =>
                {
                    connection?.Stop(TimeSpan.FromMilliseconds(1000));
                });

                GroupName = "";
                lock (this)
                {
                    listMessageR.Clear();
                }
            }
            catch (System.Exception ex)
            {
                ServiceFunctions.LogWriteLine("StopAsync error: " + ex.Message);
            }
        }

        /// <summary>
        /// A resumed transport is not kept. The connection is stopped, and the Closed event that
        /// follows lets connection_Closed run a fresh ConnectAsync, which repeats the certificate
        /// setup and queues a new DeviceInfoRequest.
        /// </summary>
        private void connection_Reconnected()
        {
            connection?.Stop();
            ServiceFunctions.LogWriteLine("connection_Reconnected Stop, Start");
        }

        private void connection_ConnectionSlow()
        {
            ServiceFunctions.LogWriteLine("connection_ConnectionSlow");
        }

        private void connection_Reconnecting()
        {
            ServiceFunctions.LogWriteLine("connection_Reconnecting");
        }

        /// <summary>
        /// Reconnects only while a send loop exists, so a deliberate Stop, which clears sendThread
        /// first, ends here without a retry. The retry waits about a second and calls
        /// ConnectAsync(false), keeping the current GroupName.
        /// </summary>
        private void connection_Closed()
        {
            ServiceFunctions.LogWriteLine("connection_Closed");

            if (sendThread != null)
            {
                Task.Run(async () =>
                {
                    ServiceFunctions.Sleep(1000);
                    ServiceFunctions.LogWriteLine("Try to reconnect");
                    await ConnectAsync(false);
                });
            }
        }

        /// <summary>
        /// Every transition is passed on with no arguments; listeners read ConnectionState
        /// themselves.
        /// </summary>
        private void connection_StateChanged(StateChange sc)
        {
            ServiceFunctions.LogWriteLine("connection_StateChanged state: " + sc.NewState.ToString());
            OnUpdateConnectionStateMyDevice?.Invoke(this, null);
        }

        /// <summary>
        /// Every queued send goes through here, also from hub callback threads. The whole list
        /// update and the Pulse happen under lock(this), so the loop never sees a half-changed
        /// list. JoinGroup and DeviceInfoRequest are inserted at the front and are exempt from the
        /// cap.
        /// </summary>
        public void SendMessage(MessageR cmsg)
        {
            lock (this)
            {
                if (cmsg is JoinGroup || cmsg is DeviceInfoRequest)
                    listMessageR.Insert(0, cmsg);
                else
                {
                    // When the list already holds more than maxMsgsPerDevice, the oldest ordinary
                    // entry is dropped: index 1 if a priority message sits at index 0, otherwise
                    // index 0. Example: 11 entries with a JoinGroup first; a new CamMessage
                    // removes entry 1 and is appended, leaving 11.
                    if (listMessageR.Count > maxMsgsPerDevice)
                    {
                        if (listMessageR[0] is JoinGroup || listMessageR[0] is DeviceInfoRequest)
                            listMessageR.RemoveAt(1);
                        else
                            listMessageR.RemoveAt(0);
                    }

                    listMessageR.Add(cmsg);
                }
                // Wakes the send loop if it is blocked in Monitor.Wait for work.
                Monitor.Pulse(this);
            }
        }

        /// <summary>
        /// Sets the exit flag and pulses, so a loop blocked in Monitor.Wait wakes and leaves, then
        /// waits up to 500 ms for it. A loop in its post-send pause of up to 10 seconds can still
        /// be running after this returns. The token passed to Task.Run only stops a task that has
        /// not started, and the loop body does not check it.
        /// </summary>
        public void StopSendThread()
        {
            if (sendThread != null)
            {
                abortThread = true;
                lock (this)
                {
                    Monitor.Pulse(this);
                }
                sendThread.Wait(500);

                sendThreadTs.Cancel();
                sendThread = null;
            }
        }

        /// <summary>
        /// Starts the consumer of listMessageR. Each pass sends the head only while Connected.
        /// Otherwise the loop waits on the monitor until SendMessage or StopSendThread pulses.
        /// </summary>
        public void StartSendThread()
        {
            abortThread = false;

            sendThreadTs = new CancellationTokenSource();
            CancellationToken ct = sendThreadTs.Token;

            sendThread = Task.Run(async () =>
            {
                do
                {
                    MessageR cmsg = null;
                    lock (this)
                    {
                        // The head is peeked, not removed. It stays first until an acknowledgement
                        // handler in InitEndpoints removes it, so an unanswered message is sent
                        // again on the next pass.
                        if ((listMessageR.Count > 0) && (connection.State == ConnectionState.Connected))
                            cmsg = listMessageR[0];
                    }

                    if (cmsg != null)
                    {
                        // sleep is raised before the send, so an acknowledgement that arrives
                        // during the Invoke clears it and shortens the pause that follows.
                        sleep = true;

                        try
                        {
                            // Dispatch by runtime type. Each branch passes the current GroupName
                            // and this device's unique name, and TurnPasswordRequest is served by
                            // ServerAddressRequestAsync.
                            if (cmsg is CamMessage)
                                await SendCamMessageAsync(this.GroupName, App.GetUniqueDeviceName(), ((CamMessage)cmsg).videoFileName, (CamMessage)cmsg);

                            else if (cmsg is DeviceInfo)
                                await SendDeviceInfoAsync(this.GroupName, App.GetUniqueDeviceName(), (DeviceInfo)cmsg);

                            else if (cmsg is JoinGroup)
                                await JoinGroupAsync(this.GroupName, App.GetUniqueDeviceName(), (JoinGroup)cmsg);

                            else if (cmsg is DeviceInfoRequest)
                                await DeviceInfoRequestAsync(this.GroupName, App.GetUniqueDeviceName());

                            else if (cmsg is GlobalOptions)
                                await OptionsSendRequestAsync(this.GroupName, App.GetUniqueDeviceName(), (GlobalOptions)cmsg);

                            else if (cmsg is TurnPasswordRequest)
                                await ServerAddressRequestAsync(this.GroupName, App.GetUniqueDeviceName());
                            else if (cmsg is SendShRequest)
                                await SendShRequestAsync(this.GroupName, App.GetUniqueDeviceName(), (SendShRequest)cmsg);
                        }
                        catch (System.Exception ex1)
                        {
                            ServiceFunctions.LogWriteLine("StartSendThread " + ex1.Message);
                            // if exeption, try again after timeout
                        }
                        // Pause after every send attempt, failed or not: up to 100 × 100 ms = 10
                        // s. It ends at the next 100 ms check once a response handler clears
                        // sleep. Example: an acknowledgement 2.3 s after the send ends the pause
                        // at about 2.4 s.
                        for (int i = 0; i < 100; i++)
                        {
                            ServiceFunctions.Sleep(100);
                            if (sleep == false)
                                break;
                        }
                    }

                    // Reached only when the list is empty or the connection is not Connected. Wait
                    // releases the lock until a pulse arrives. A connection that comes back does
                    // not pulse by itself; the loop resumes when ConnectAsync queues its
                    // DeviceInfoRequest or another message is queued.
                    if (cmsg == null)
                    {
                        lock (this)
                        {
                            ServiceFunctions.LogWriteLine("StartSendThread Monitor.Wait");
                            Monitor.Wait(this);
                            ServiceFunctions.LogWriteLine("StartSendThread Monitor.Wait end");
                        }
                    }

                    // The exit flag is only checked here, so a stop request takes effect after the
                    // current send, pause or wait finishes.
                    ServiceFunctions.LogWriteLine("StartSendThread loop this.abortThread=" + abortThread);
                    cmsg = null;
                }
                while (abortThread == false);

                ServiceFunctions.LogWriteLine("StartSendThread aborted");
            }, ct);
        }

        /// <summary>
        /// Like the other private send helpers, this throws on an empty group instead of returning.
        /// The send loop logs the failure and retries after its pause. Each helper passes the Drive
        /// access token along with the group. The options travel as whole JSON and are answered by
        /// sendOptionsResponse.
        /// </summary>
        private async Task OptionsSendRequestAsync(string groupName, string deviceName, GlobalOptions cmsg)
        {
            if (String.IsNullOrEmpty(groupName))
                throw new Exception("GroupName is empty");

            string json = JsonConvert.SerializeObject(cmsg);
            ServiceFunctions.LogWriteLine("OptionsRequestAsync start groupName: " + groupName + "devceName: " + deviceName + ", json: " + json);
     
            await camHubProxy.Invoke("SendOptionsRequest", groupName, DriveService.Instance.AccessToken, deviceName, json);
            ServiceFunctions.LogWriteLine("OptionsRequestAsync done");

        }

        /// <summary>
        /// The file name is sent as its own argument besides the JSON, and addCamMessageResponse
        /// matches the acknowledgement by that name.
        /// </summary>
        private async Task SendCamMessageAsync(string groupName, string deviceName, string videoFileName, CamMessage cmsg)
        {
            if (String.IsNullOrEmpty(groupName))
                throw new Exception("GroupName is empty");

            string json = JsonConvert.SerializeObject(cmsg);
            ServiceFunctions.LogWriteLine("SendCamMessageAsync start groupName: " + groupName + ", json: " + json);

            await camHubProxy.Invoke("SendCamMessage", groupName, DriveService.Instance.AccessToken, deviceName, videoFileName, json);
            ServiceFunctions.LogWriteLine("SendCamMessageAsync done");
        }

        /// <summary>
        /// Not queued: sends directly and never throws, because every failure, including an empty
        /// group, is logged in the catch. It returns without sending when not Connected or while an
        /// earlier zoom call is still awaiting. sendZoomBusy is cleared after both success and
        /// failure.
        /// </summary>
        public async Task SendZoomAsync(string groupName, string toDeviceName, float zoomPercent, float transX, float transY)
        {
            try
            {

                if (String.IsNullOrEmpty(groupName))
                    throw new Exception("GroupName is empty");
                if (ConnectionState != ConnectionState.Connected)
                    return;

                if (sendZoomBusy == true)
                    return;
                sendZoomBusy = true;

                ZoomInfo zi = new ZoomInfo { zoomPercent = zoomPercent, transX = transX, transY = transY };
                string json = JsonConvert.SerializeObject(zi);

                await camHubProxy.Invoke("SendZoom", groupName, DriveService.Instance.AccessToken, toDeviceName, json);
                ServiceFunctions.LogWriteLine("SendZoom done");
            }
            catch (System.Exception ex)
            {
                ServiceFunctions.LogWriteLine("SendZoom error " + ex.Message);
            }


            sendZoomBusy = false;
        }

        /// <summary>
        /// Also sent directly, with no retry. Unlike SendZoomAsync, an empty group throws to the
        /// caller, while a disconnected state is skipped silently. The device name travels both as
        /// a hub argument and inside the Thumb JSON.
        /// </summary>
        public async Task SendThumbAsync(string groupName, string deviceName, Byte[] jpgBuffer)
        {
            if (String.IsNullOrEmpty(groupName))
                throw new Exception("GroupName is empty");
            if (ConnectionState != ConnectionState.Connected)
                return;


            Thumb th = new Thumb { jpgBuffer = jpgBuffer, deviceName = deviceName };
            string json = JsonConvert.SerializeObject(th);

            await camHubProxy.Invoke("SendThumb", groupName, DriveService.Instance.AccessToken, deviceName, json);
            ServiceFunctions.LogWriteLine("SendThumbAsync done");
        }

        /// <summary>
        /// Answered by addDeviceInfo, which removes queued DeviceInfo entries with the same device
        /// name.
        /// </summary>
        private async Task SendDeviceInfoAsync(string groupName, string deviceName, DeviceInfo di)
        {
            if (String.IsNullOrEmpty(groupName))
                throw new Exception("GroupName is empty");

            string json = JsonConvert.SerializeObject(di);
            ServiceFunctions.LogWriteLine("SendDeviceInfoAsync start groupName: " + groupName + ", json: " + json);

            await camHubProxy.Invoke("SendDeviceInfo", groupName, DriveService.Instance.AccessToken, deviceName, json);
            ServiceFunctions.LogWriteLine("SendDeviceInfoAsync done");
        }

        /// <summary>
        /// Only the deviceInfo part of the message is sent. The JoinGroup entry leaves the queue
        /// when addDeviceInfo reports the same device name.
        /// </summary>
        private async Task JoinGroupAsync(string groupName, string deviceName, JoinGroup jg)
        {
            if (String.IsNullOrEmpty(groupName))
                throw new Exception("GroupName is empty");
            if (String.IsNullOrEmpty(deviceName))
                throw new Exception("DeviceName is empty");

            ServiceFunctions.LogWriteLine("JoinGroupAsync start groupName: " + groupName + ", deviceName: " + deviceName);

            string json = JsonConvert.SerializeObject(jg.deviceInfo);
            await camHubProxy.Invoke("JoinGroup", groupName, DriveService.Instance.AccessToken, deviceName, json);

            ServiceFunctions.LogWriteLine("JoinGroupAsync done");
        }

        /// <summary>
        /// Carries only the identifiers. deviceInfoResponse removes the queued request whose
        /// deviceName equals the response's deviceName argument.
        /// </summary>
        private async Task DeviceInfoRequestAsync(string groupName, string deviceName)
        {
            if (String.IsNullOrEmpty(groupName))
                throw new Exception("GroupName is empty");
            if (String.IsNullOrEmpty(deviceName))
                throw new Exception("DeviceName is empty");

            ServiceFunctions.LogWriteLine("DeviceInfoRequestAsync start groupName: " + groupName + ", deviceName: " + deviceName);

            await camHubProxy.Invoke("DeviceInfoRequest", groupName, DriveService.Instance.AccessToken, deviceName);
            ServiceFunctions.LogWriteLine("DeviceInfoRequestAsync done");
        }


        /// <summary>
        /// Sent for a queued TurnPasswordRequest. Either serverAddressResponse or
        /// turnPasswordResponse answers it and removes every queued TurnPasswordRequest.
        /// </summary>
        private async Task ServerAddressRequestAsync(string groupName, string deviceName)
        {
            if (String.IsNullOrEmpty(groupName))
                throw new Exception("GroupName is empty");
            if (String.IsNullOrEmpty(deviceName))
                throw new Exception("DeviceName is empty");

            ServiceFunctions.LogWriteLine("ServerAddressRequest start groupName: " + groupName + ", deviceName: " + deviceName);

            await camHubProxy.Invoke("ServerAddressRequest", groupName, DriveService.Instance.AccessToken, deviceName);
            ServiceFunctions.LogWriteLine("ServerAddressRequest done");
        }

        /// <summary>
        /// Only the target device name is sent. sendShResponse removes every queued SendShRequest,
        /// whatever its target.
        /// </summary>
        private async Task SendShRequestAsync(string groupName, string deviceName, SendShRequest ssr)
        {
            if (String.IsNullOrEmpty(groupName))
                throw new Exception("GroupName is empty");
            if (String.IsNullOrEmpty(deviceName))
                throw new Exception("DeviceName is empty");

            ServiceFunctions.LogWriteLine("SendShRequestAsync start groupName: " + groupName + ", deviceName: " + deviceName + ", destDeviceName: " + ssr.destDeviceName);

            await camHubProxy.Invoke("SendShRequest", groupName, DriveService.Instance.AccessToken, deviceName, ssr.destDeviceName);
            ServiceFunctions.LogWriteLine("SendShRequestAsync done");
        }


        /// <summary>
        /// Queues a notification for a recorded file. The timestamp and name come from parsing the
        /// file name. A notification title is set only for video files while motion detection is
        /// on; otherwise it stays empty. The bare file name, without directories, is the key later
        /// used to match the acknowledgement.
        /// </summary>
        public void SendCamMessage(string videoPathFileName, byte[] thumbnailArray)
        {
            String videoFileName = System.IO.Path.GetFileName(videoPathFileName);

            DateTime dt;
            string name;
            ServiceFunctions.GetDateTimeAndDeviceNameFromFileName(videoFileName, out dt, out name);
            string notificationBody = "";

            if (DriveService.IsVideoFileName(videoFileName))
                if (App.Instance.MyDeviceInfo.motionDetection)
                    notificationBody = App.Instance.GetTranslation("notificationBody2");

            string notificationMsg = App.Instance.GetTranslation("notificationMessage2", dt.ToShortTimeString(), name, videoFileName);
            SendMessage(new CamMessage
            {
                videoFileName = videoFileName,
                dateTime = dt,
                name = name,
                deviceName = App.Instance.MyDeviceInfo.deviceName,
                thumbnailArray = thumbnailArray,
                notificationTitle = notificationBody,
                notificationMsg = notificationMsg,
            });

        }

        /// <summary>
        /// Marker placed in videoFileName for live notifications. Acknowledgements match by file
        /// name, so one acknowledgement for this value removes every queued live notification.
        /// </summary>
        public const string NotificationTypeDirect = "Direct";
        /// <summary>
        /// Created on the first live notification. While it runs, further live notifications are
        /// skipped.
        /// </summary>
        System.Timers.Timer repeatTimer;
        /// <summary>
        /// Throttles live notifications to one per minute. The one-shot timer (AutoReset false)
        /// stays Enabled for 60 s after each sent notification, and calls during that time return
        /// at once. Example: calls at 0 s, 30 s and 65 s send only at 0 s and 65 s. Babyphone mode
        /// selects the baby texts; any other mode selects the motion texts.
        /// </summary>
        public void SendCamMessage(MotionOrBabyphoneEnum mode) // live message from camera and repeat timer
        {
            // dont send name name and live stream on the fly as file name, because in this rare case we have a peer to peer connection and no drive connection
            // but not so end user is disturbed by repeating message do a timer of 1 minute

            if (repeatTimer == null)
            {
                repeatTimer = new System.Timers.Timer();
                repeatTimer.AutoReset = false;
                repeatTimer.Interval = 60000; // every minute
            }
            else
            {
                if (repeatTimer.Enabled == true) return;
            }

            // Stop then Start restarts the 60-second window from now.
            repeatTimer.Stop();
            repeatTimer.Start();

            DateTime dt = DateTime.Now;
            string notificationBody = "";
            string notificationMsg = "";
            if (mode == MotionOrBabyphoneEnum.Babyphone)
            {
                notificationBody = App.Instance.GetTranslation("notificationBabyBody");
                notificationMsg = App.Instance.GetTranslation("notificationBabyMessage", dt.ToShortTimeString(), App.Instance.MyDeviceInfo.name);
            }
            else
            {
                notificationBody = App.Instance.GetTranslation("notificationBody");
                notificationMsg = App.Instance.GetTranslation("notificationMessage", dt.ToShortTimeString(), App.Instance.MyDeviceInfo.name);
            }
            SendMessage(new CamMessage
            {
                videoFileName = NotificationTypeDirect,
                dateTime = dt,
                name = App.Instance.MyDeviceInfo.name,
                deviceName = App.Instance.MyDeviceInfo.deviceName,
                thumbnailArray = null,
                notificationTitle = notificationBody,
                notificationMsg = notificationMsg,
            });
        }

        /// <summary>
        /// Registers every hub-to-client callback. Most acknowledgement handlers follow one
        /// pattern: collect matching queue entries into a separate list under lock(this), remove
        /// them after the scan because a List cannot be changed while it is enumerated, then clear
        /// sleep if anything was removed, so the send loop ends its pause and sends the next head.
        /// </summary>
        private void InitEndpoints()
        {
            // An incoming camera message is raised to listeners, then confirmed to the hub with
            // CamMessageSuccessfulReceived. A JSON or listener exception skips the confirmation
            // and is only logged.
            camHubProxy.On<string, string, string, string>("addCamMessage", async (groupName, deviceName, videoFileName, json) =>
            {
                try
                {
                    CamMessage cm = JsonConvert.DeserializeObject<CamMessage>(json);

                    OnCamMessage?.Invoke(this, cm);

                    // Senden Antwort an Cam (device) dass der Empfang bestätigt wird.
                    await camHubProxy.Invoke("CamMessageSuccessfulReceived", groupName, DriveService.Instance.AccessToken, deviceName, videoFileName);
                }
                catch (System.Exception ex)
                {
                    ServiceFunctions.LogWriteLine(ex.Message);
                }
            });


            // The thumbnail JSON is deserialised and raised as is; the group and device arguments
            // are not used.
            camHubProxy.On<string, string, string>("addThumb", (groupName, deviceName, json) =>
            {
                try
                {
                    Thumb th = JsonConvert.DeserializeObject<Thumb>(json);

                    OnThumb?.Invoke(this, th);
                }
                catch (System.Exception ex)
                {
                    ServiceFunctions.LogWriteLine(ex.Message);
                }
            });

            // Only the JSON arrives, and it is raised to OnZoom without checking the sender.
            camHubProxy.On<string>("sendZoom", (json) =>
            {
                try
                {
                    ZoomInfo zi = JsonConvert.DeserializeObject<ZoomInfo>(json);
                    OnZoom?.Invoke(this, zi);
                }
                catch (System.Exception ex)
                {
                    ServiceFunctions.LogWriteLine(ex.Message);
                }
            });


            // The snapshot flag is set only when this device is the target. Every queued
            // SendShRequest is removed whatever its destDeviceName.
            camHubProxy.On<string, string, string>("sendShResponse", (groupName, deviceName, destDeviceName) =>
            {
                try
                {
                    if (destDeviceName == App.Instance.MyDeviceInfo.deviceName)
                    {
                        IceLinkContext.Instance.MotionDetection.DoSendSnapshot = true;
                    }

                    bool sleepOld = false;
                    List<MessageR> tRemove = new List<MessageR>();
                    lock (this)
                    {
                        foreach (MessageR cmsg in listMessageR)
                            if ((cmsg is SendShRequest))
                            {
                                ServiceFunctions.LogWriteLine("listMessageR.Remove SendShRequest groupName: " + groupName + ", listMessageR.Count = " + listMessageR.Count);
                                tRemove.Add(cmsg);
                                sleepOld = true;
                            }

                        foreach (var item in tRemove)
                            listMessageR.Remove(item);
                    };
                    if (sleepOld)
                        sleep = false;
                }
                catch (System.Exception ex)
                {
                    ServiceFunctions.LogWriteLine(ex.Message);
                }
            });

            // Removes our queued CamMessage entries with the same videoFileName, then confirms
            // receipt back to the hub, as addCamMessage does.
            camHubProxy.On<string, string, string>("addCamMessageResponse", async (groupName, deviceName, videoFileName) =>
            {
                try
                {
                    bool sleepOld = false;
                    List<MessageR> tRemove = new List<MessageR>();
                    lock (this)
                    {
                        foreach (MessageR cmsg in listMessageR)
                            if ((cmsg is CamMessage) && ((CamMessage)cmsg).videoFileName == videoFileName)
                            {
                                ServiceFunctions.LogWriteLine("addCamMessageResponse listMessageR.Remove videoFileName: " + videoFileName + ", listMessageR.Count = " + listMessageR.Count);
                                tRemove.Add(cmsg);
                                sleepOld = true;
                            }

                        foreach (var item in tRemove)
                            listMessageR.Remove(item);
                    };
                    if (sleepOld)
                        sleep = false;

                    await camHubProxy.Invoke("CamMessageSuccessfulReceived", groupName, DriveService.Instance.AccessToken, deviceName, videoFileName);
                }
                catch (System.Exception ex)
                {
                    ServiceFunctions.LogWriteLine(ex.Message);
                }
            });

            // Merges the received options into the shared App.Instance.GlobalOptions under a lock
            // on that object rather than replacing it, so existing references to it keep seeing
            // the current values.
            camHubProxy.On<string, string, string>("sendOptionsResponse", (groupName, deviceName, json) =>
            {
                try
                {
                    GlobalOptions rcvGo = JsonConvert.DeserializeObject<GlobalOptions>(json);

                    GlobalOptions go = App.Instance.GlobalOptions;
                    lock (go)
                    {
                        go.dayMo = rcvGo.dayMo;
                        go.dayTu = rcvGo.dayTu;
                        go.dayWe = rcvGo.dayWe;
                        go.dayTh = rcvGo.dayTh;
                        go.dayFr = rcvGo.dayFr;
                        go.daySa = rcvGo.daySa;
                        go.daySu = rcvGo.daySu;
                        go.motionDetectionTimers = new List<OptionMotionDetectionTimer>(); // always copy new list, activeMotionDetectionTimer in CamSettings works with object identity compair !
                        foreach (OptionMotionDetectionTimer item in rcvGo.motionDetectionTimers)
                            go.motionDetectionTimers.Add(new OptionMotionDetectionTimer { start = item.start, stop = item.stop });

                        go.timerOn = rcvGo.timerOn;
                        go.zoomReset = rcvGo.zoomReset; // recived real value always positive, minus (db request) vlaue only send

                        // Purchase flags are only ever raised here, never lowered, except by the
                        // "cancel" order id below. Example: a received productTimerPurchased of
                        // false leaves a local true unchanged.
                        if (rcvGo.productBabyphonePurchased == true)
                        {
                            go.productBabyphonePurchased = true;
                            go.productBabyphonePurchasedOrderId = rcvGo.productBabyphonePurchasedOrderId;
                        }
                        if (rcvGo.productLiveCamPurchased == true)
                        {
                            go.productLiveCamPurchased = true;
                            go.productLiveCamPurchasedOrderId = rcvGo.productLiveCamPurchasedOrderId;
                        }
                        if (rcvGo.productResolutionPurchased == true)
                        {
                            go.productResolutionPurchased = true;
                            go.productResolutionPurchasedOrderId = rcvGo.productResolutionPurchasedOrderId;
                        }
                        if (rcvGo.productTimerPurchased == true)
                        {
                            go.productTimerPurchased = true;
                            go.productTimerPurchasedOrderId = rcvGo.productTimerPurchasedOrderId;
                        }
                        if (rcvGo.productFullPurchased == true)
                        {
                            go.productFullPurchased = true;
                            go.productFullPurchasedOrderId = rcvGo.productFullPurchasedOrderId;
                        }

                        // Checked after the five blocks above, so "cancel" wins: all five flags
                        // end false even if the same message set one of them true. Stored order
                        // ids are not reset by this block.
                        if (rcvGo.productFullPurchasedOrderId == "cancel") // set the sever database orderid to "cancel" on close my devices page without buy
                        {
                            go.productResolutionPurchased = false;
                            go.productTimerPurchased = false;
                            go.productLiveCamPurchased = false;
                            go.productBabyphonePurchased = false;
                            go.productFullPurchased = false;
                        }
                            
                    };

                    // Listeners are told only when the options came from another device. Options
                    // echoed from this device update the shared object silently.
                    if (deviceName != App.Instance.MyDeviceInfo.deviceName)
                        OnGlobalOptions?.Invoke(this, go);

                    // Any queued GlobalOptions counts as answered by this response.
                    bool sleepOld = false;
                    List<MessageR> tRemove = new List<MessageR>();
                    lock (this)
                    {
                        foreach (MessageR cmsg in listMessageR)
                            if ((cmsg is GlobalOptions))
                            {
                                ServiceFunctions.LogWriteLine("listMessageR.Remove OptionSettings groupName: " + groupName + ", listMessageR.Count = " + listMessageR.Count);
                                tRemove.Add(cmsg);
                                sleepOld = true;
                            }

                        foreach (var item in tRemove)
                            listMessageR.Remove(item);
                    };
                    if (sleepOld)
                        sleep = false;
                }
                catch (System.Exception ex)
                {
                    ServiceFunctions.LogWriteLine(ex.Message);
                }
            });

            // The WebSync URL and TURN servers are stored before Set, so a thread waiting on
            // PasswordSetWait reads the new values once released.
            camHubProxy.On<string, string, string[], string>("serverAddressResponse", (groupName, deviceName, servers, webSyncServerUrl) =>
            {
                try
                {
                    IceLinkContext.Instance.WebSyncServerUrl = webSyncServerUrl;

                    IceLinkContext.Instance.TurnServers = servers;
                    IceLinkContext.Instance.PasswordSetWait.Set();

                    bool sleepOld = false;
                    List<MessageR> tRemove = new List<MessageR>();
                    lock (this)
                    {
                        foreach (MessageR cmsg in listMessageR)
                            if ((cmsg is TurnPasswordRequest))
                            {
                                ServiceFunctions.LogWriteLine("listMessageR.Remove TurnPasswordRequest groupName: " + groupName + ", listMessageR.Count = " + listMessageR.Count);
                                tRemove.Add(cmsg);
                                sleepOld = true;
                            }

                        foreach (var item in tRemove)
                            listMessageR.Remove(item);
                    };
                    if (sleepOld)
                        sleep = false;
                }
                catch (System.Exception ex)
                {
                    ServiceFunctions.LogWriteLine(ex.Message);
                }
            });

            // Same as serverAddressResponse, but without a WebSync URL.
            camHubProxy.On<string, string, string[]>("turnPasswordResponse", (groupName, deviceName, servers) =>
            {
                try
                {
                    IceLinkContext.Instance.TurnServers = servers;
                    IceLinkContext.Instance.PasswordSetWait.Set();

                    bool sleepOld = false;
                    List<MessageR> tRemove = new List<MessageR>();
                    lock (this)
                    {
                        foreach (MessageR cmsg in listMessageR)
                            if ((cmsg is TurnPasswordRequest))
                            {
                                ServiceFunctions.LogWriteLine("listMessageR.Remove TurnPasswordRequest groupName: " + groupName + ", listMessageR.Count = " + listMessageR.Count);
                                tRemove.Add(cmsg);
                                sleepOld = true;
                            }

                        foreach (var item in tRemove)
                            listMessageR.Remove(item);
                    };
                    if (sleepOld)
                        sleep = false;
                }
                catch (System.Exception ex)
                { 
                    ServiceFunctions.LogWriteLine(ex.Message);
                }
            });


            // Empty strings mean the server sent nothing for that part, and that part is skipped.
            // On a Camera device the thumb flag is set so that a new thumbnail goes out. At the
            // end, JoinGroup for this device is queued at the front.
            camHubProxy.On<string, string, string, string>("deviceInfoResponse", (groupName, deviceName, jsonDeviceInfo, jsonGlobalOptions) =>
            {
                try
                {
                    if (jsonDeviceInfo != "")
                    {
                        DeviceInfo di = JsonConvert.DeserializeObject<DeviceInfo>(jsonDeviceInfo);
                        ServiceFunctions.LogWriteLine("deviceInfoResponse update MyDeviceInfo motionDetection: " + di.motionDetection);

                        OnDeviceInfo?.Invoke(this, di);                   
                    }
                    else
                        ServiceFunctions.LogWriteLine("deviceInfoResponse MyDeviceInfo not updated");

                    if (jsonGlobalOptions != "")
                    {
                        GlobalOptions go = JsonConvert.DeserializeObject<GlobalOptions>(jsonGlobalOptions);
                        OnGlobalOptions?.Invoke(this, go);
                    }
                    else
                        ServiceFunctions.LogWriteLine("deviceInfoResponse OptionSettings not update");

                    if (App.Instance.MyDeviceInfo.rule == Rule.Camera)
                        IceLinkContext.Instance.MotionDetection.DoSendThumb = true;

                    // remove the send locak irregular, because the response arrive
                    bool sleepOld = false;
                    List<MessageR> tRemove = new List<MessageR>();
                    lock (this)
                    {
                        // Only the request whose deviceName matches this response is removed. A
                        // response to another device's request leaves this device's
                        // DeviceInfoRequest queued.
                        foreach (MessageR cmsg in listMessageR)
                            if (cmsg is DeviceInfoRequest && ((DeviceInfoRequest)cmsg).deviceName == deviceName)
                            {
                                ServiceFunctions.LogWriteLine("listMessageR.Remove DeviceInfoRequest: " + deviceName + ", listMessageR.Count = " + listMessageR.Count);
                                tRemove.Add(cmsg);
                                sleepOld = true;
                            }

                        foreach (var item in tRemove)
                            listMessageR.Remove(item);
                    };
                    if (sleepOld)
                        sleep = false;

                    // info  wurde angefordert dann auch JoinGroup

                    SendMessage( new JoinGroup { deviceInfo = App.Instance.MyDeviceInfo });

                }
                catch (System.Exception ex)
                {
                    ServiceFunctions.LogWriteLine(ex.Message);
                }
            });

            // The connected flag from the hub overrides whatever the JSON carried. Both the
            // DeviceInfo and the JoinGroup entries for that device name count as answered, so this
            // callback acknowledges JoinGroupAsync as well as SendDeviceInfoAsync.
            camHubProxy.On<string, string, string, string, bool>("addDeviceInfo", (groupName, deviceName, fromDeviceName, json, connected) =>
            {
                try
                {
                    DeviceInfo di = JsonConvert.DeserializeObject<DeviceInfo>(json);
                    di.connected = connected;
                    OnDeviceInfo?.Invoke(this, di);

                    bool sleepOld = false;
                    List<MessageR> tRemove = new List<MessageR>();
                    lock (this)
                    {
                        foreach (MessageR cmsg in listMessageR)
                        {
                            if ((cmsg is DeviceInfo) && ((DeviceInfo)cmsg).deviceName == di.deviceName)
                            {
                                ServiceFunctions.LogWriteLine("listMessageR.Remove DeviceInfo deviceName: " + di.deviceName + ", listMessageR.Count = " + listMessageR.Count);
                                tRemove.Add(cmsg);
                                sleepOld = true;
                            }
                            if ((cmsg is JoinGroup) && ((JoinGroup)cmsg).deviceInfo.deviceName == di.deviceName)
                            {
                                ServiceFunctions.LogWriteLine("listMessageR.Remove JoinGroup: deviceName: " + di.deviceName + ", listMessageR.Count = " + listMessageR.Count);
                                tRemove.Add(cmsg);
                                sleepOld = true;
                            }
                        }
                        foreach (var item in tRemove)
                            listMessageR.Remove(item);
                    };
                    if (sleepOld)
                        sleep = false;
                }
                catch (System.Exception ex)
                {
                    ServiceFunctions.LogWriteLine(ex.Message);
                }
            });

            // Builds a DeviceInfo with only the name and connected state; other fields keep their
            // defaults. Unlike the other callbacks this one has no try/catch, so a listener
            // exception is not logged here.
            camHubProxy.On<string, string, bool>("updateConnectionState", (groupName, deviceName, connected) =>
            {
                DeviceInfo di = new DeviceInfo { deviceName = deviceName, connected = connected };
                OnUpdateConnectionState?.Invoke(this, di);
            });
        }
    }
}
