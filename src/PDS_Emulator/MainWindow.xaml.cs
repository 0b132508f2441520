using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Threading;
using System.Windows.Data;
using System.Runtime.CompilerServices;


namespace PDS_Emulator
{
    public partial class MainWindow : System.Windows.Window
    {
        private const int portToUse = 28745;
        private const int maxBacklog = 10;
        private const int maxMessage = 300;
        public enum WinsockStatus
        {
            NotInUse = 0,
            Started = 1,
            Closed = 2,
            DialRequested = 3,
            ReadyForCall = 4,
            CallPutThrough = 5,
            HungUp = 6,
            WaitingUser = 7,
            WaitingCommand = 8
        }
        /// <summary>
        /// One row in the user list, keyed by name and study ID through FindUser.
        /// </summary>
        public class UserDetails
        {
            public Socket SocketWorker { get; set; }
            public WinsockStatus WsStatus { get; set; }
            public string StrUserName { get; set; }
            public string StrStudyId { get; set; }
            public string StrPhoneNumber { get; set; }
            public int Sequence { get; set; }
            public UserDetails()
            {
                WsStatus = WinsockStatus.NotInUse;
            }
            /// <summary>
            /// Maps each WinsockStatus to display text; a value outside the enum shows "Unknown".
            /// </summary>
            public string GetStatus
            {
                get
                {
                    string StrStatus = "Unknown";
                    if (WsStatus == WinsockStatus.NotInUse)
                        StrStatus = "Not In Use";
                    else if (WsStatus == WinsockStatus.Started)
                        StrStatus = "User has started the program";
                    else if (WsStatus == WinsockStatus.Closed)
                        StrStatus = "User has closed the program";
                    else if (WsStatus == WinsockStatus.DialRequested)
                        StrStatus = "Dial has been requested";
                    else if (WsStatus == WinsockStatus.ReadyForCall)
                        StrStatus = "Ready for a call from PDS";
                    else if (WsStatus == WinsockStatus.CallPutThrough)
                        StrStatus = "Call put through from PDS";
                    else if (WsStatus == WinsockStatus.HungUp)
                        StrStatus = "Call hung up (disconnected)";
                    else if (WsStatus == WinsockStatus.WaitingUser)
                        StrStatus = "Waiting for user details";
                    else if (WsStatus == WinsockStatus.WaitingCommand)
                        StrStatus = "Waiting for command";
                    return StrStatus;
                }
            }
        }
        /// <summary>
        /// Holds a receive buffer of maxMessage bytes together with the socket it was issued on,
        /// passed as the async state.
        /// </summary>
        public class SocketPacket
        {
            public System.Net.Sockets.Socket SocketWorkerUsed { get; set; }
            public byte[] DataBuffer { get; set; }

            public SocketPacket()
            {
                DataBuffer = new byte[maxMessage];
            }
        }
        public ObservableCollection<UserDetails> udList;
        public Socket socketListener;
        private DispatcherPriority dpNormal;
        private DispatcherPriority dpHigh;
        private int sequenceNumber;

        public MainWindow()
        {
            InitializeComponent();
            this.Closing += new System.ComponentModel.CancelEventHandler(MainWindow_Closing);
            sequenceNumber = 0;
            udList = new ObservableCollection<UserDetails>();
            this.DataContext = this;
            StatusList.ItemsSource = udList;
            dpNormal = DispatcherPriority.Normal;
            dpHigh = DispatcherPriority.Send;


            this.socketListener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            IPEndPoint ipLocal = new IPEndPoint(IPAddress.Any, portToUse);
            // Bind throws if port 28745 is already in use, which stops the window from opening.
            this.socketListener.Bind(ipLocal);
            PortNumber.Text = "Port " + ipLocal.Port.ToString();
            // Only IPv4 addresses are listed, matching the InterNetwork listener.
            IPAddress[] ips = Dns.GetHostAddresses(Dns.GetHostName());
            StringBuilder sb = new StringBuilder();
            foreach (IPAddress ip in ips)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    // Split the adresses with an ' or '
                    if (sb.Length > 0)
                        sb.Append(" or ");
                    sb.Append(ip.ToString());
                }
            }

            Address.Text = "Address " + sb.ToString();


            // Start listening to the connections
            this.socketListener.Listen(maxBacklog);

            // The event-handler handling the connection responding procedure
            // has to run on the GUI thread in order to update the list of users, so
            // a delegate is used instead of running it on a separate thread
            this.Dispatcher.BeginInvoke(dpNormal, new InvokeDelegate(this.WaitForConnection));
        }
        void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing the listener makes a pending EndAccept throw ObjectDisposedException, which
            // OnClientConnect reports.
            socketListener.Close();
        }
        internal delegate void InvokeDelegate();

        /// <summary>
        /// Start listening to incoming client requests
        /// </summary>
        public void WaitForConnection()
        {
            this.socketListener.BeginAccept(new System.AsyncCallback(this.OnClientConnect), null);
        }


        /// <summary>
        /// What to do when a connection is made to this program
        /// </summary>
        public void OnClientConnect(IAsyncResult asyn)
        {
            try
            {
                // Here we complete/end the BeginAccept() asynchronous call
                // by calling EndAccept() - which returns the reference
                // to a new Socket object
                Socket WorkerSocket = this.socketListener.EndAccept(asyn);
                this.Dispatcher.BeginInvoke(dpHigh, new InvokeDelegate(this.WaitForConnection));

                // Now start waiting for data to arrive from a client
                WaitForData(WorkerSocket);
            }
            catch (ObjectDisposedException)
            {
                // Accepting stops here; WaitForConnection is not re-queued from this path.
                MessageBox.Show("OnClientConnection: Socket has been closed");
            }
            catch (SocketException se)
            {
                MessageBox.Show(se.Message);
            }
        }

        /// <summary>
        /// Start waiting asynchronously for data to arrive on the socket
        /// </summary>
        public void WaitForData(System.Net.Sockets.Socket SocketWorker)
        {
            try
            {
                // Create the socket data buffer
                SocketPacket theSocPkt = new SocketPacket();
                theSocPkt.SocketWorkerUsed = SocketWorker;

                // Start waiting for data on the socket
                AsyncCallback pfnWorkerCallBack = new AsyncCallback(this.OnDataReceived);
                // The buffer is maxMessage (300) bytes; a longer message arrives over more than
                // one receive and each part is processed on its own.
                SocketWorker.BeginReceive(theSocPkt.DataBuffer, 0, theSocPkt.DataBuffer.Length, SocketFlags.None, pfnWorkerCallBack, theSocPkt);
            }
            catch (SocketException se)
            {
                MessageBox.Show(se.Message);
            }
        }

        /// <summary>
        /// This is called when data is received on any of the sockets, we must therefore run the code that listens for any new connection in order not to miss anything
        /// </summary>
        public void OnDataReceived(IAsyncResult asyn)
        {
            // A new BeginAccept is queued on every receive, at Send priority so it runs ahead of
            // queued list refreshes.
            this.Dispatcher.BeginInvoke(dpHigh, new InvokeDelegate(this.WaitForConnection));
            try
            {
                SocketPacket theSocPkt = (SocketPacket)asyn.AsyncState;
                // Only the first byte is tested; a zero there is taken to mean the peer sent
                // nothing, so EndReceive is not called and only the list is refreshed.
                if (theSocPkt.DataBuffer[0] == 0)
                {
                    this.Dispatcher.BeginInvoke(dpNormal, new InvokeDelegate(this.UpdateUsers));
                    return;
                }
                // end receive...
                // EndReceive gives the byte count actually filled; iRx of 0 yields an empty
                // string, which matches no command in ProcessMessage.
                int iRx = theSocPkt.SocketWorkerUsed.EndReceive(asyn);
                char[] chars = new char[iRx];

                System.Text.Decoder d = System.Text.Encoding.UTF8.GetDecoder();
                // The decoder is created per receive, so a multi-byte UTF-8 character split across
                // two receives is not joined.
                d.GetChars(theSocPkt.DataBuffer, 0, iRx, chars, 0);
                System.String szData = new System.String(chars);
                ProcessMessage(theSocPkt.SocketWorkerUsed, szData);
                WaitForData(theSocPkt.SocketWorkerUsed);
            }
            catch (ObjectDisposedException)
            {
                MessageBox.Show("OnDataReceived: Socket has been closed");
                this.Dispatcher.BeginInvoke(dpNormal, new InvokeDelegate(this.UpdateUsers));
            }
            catch (SocketException se)
            {
                MessageBox.Show(se.Message);
                this.Dispatcher.BeginInvoke(dpNormal, new InvokeDelegate(this.UpdateUsers));
            }
        }
        
        private void StatusList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (StatusList.SelectedItems.Count > 0)
            {
                UserDetails ud = (UserDetails)StatusList.SelectedItem;
                // The button is enabled only for a user in ReadyForCall; the status is read at
                // selection time, so a later state change leaves the button as it was until
                // selection changes.
                if (ud.WsStatus == WinsockStatus.ReadyForCall)
                {
                    PutThrough.IsEnabled = true;
                }
                else
                {
                    PutThrough.IsEnabled = false;
                }
            }
            else
            {
                PutThrough.IsEnabled = false;
            }
        }
        public void UpdateUsers()
        {
            // This causes the list of users to update, so that it displays the
            // correct information in the list box
            ICollectionView view = CollectionViewSource.GetDefaultView(StatusList.ItemsSource);
            view.Refresh();
        }
        public void ProcessMessage(Socket SocketWorker, string strMessage)
        {
            // The command is the part of the message up to the first comma
            // The messages are as follows:
            // Start – the emulator has been started
            // Close – the emulator has been closed
            // Ready – the emulator is running and is waiting for a dial command
            // Dial [number],[username], [study ID] – the emulator has been requested to dial a particular number for this user
            // Called [number], – the call is being put through from PDS
            // Hangup [number], [username], [student Id] – PDS has hung up, or the PDS Emulator has hung up the phone

            if (strMessage.StartsWith("Start,"))
            {
                string[] strParts = strMessage.Split(',');
                // Split keeps empty fields, so "Start,Ann," gives three parts with an empty study
                // ID and passes this check.
                if (strParts.Length < 3)
                {
                    MessageBox.Show("ProcessMessage: Start command missing parameters: " + strMessage);
                    return;
                }
                string StrUserName = strParts[1];
                string StrStudyId = strParts[2];

                UserDetails ud = FindUser(StrUserName, StrStudyId);
                ud.WsStatus = WinsockStatus.Started;
                ud.StrPhoneNumber = "";
            }
            else if (strMessage.StartsWith("Close,"))
            {
                string[] strParts = strMessage.Split(',');
                if (strParts.Length < 3)
                {
                    MessageBox.Show("ProcessMessage: Close command missing parameters: " + strMessage);
                    return;
                }
                string StrUserName = strParts[1];
                string StrStudyId = strParts[2];

                UserDetails ud = FindUser(StrUserName, StrStudyId);
                ud.WsStatus = WinsockStatus.Closed;
                ud.StrPhoneNumber = "";
            }
            else if (strMessage.StartsWith("Dial,"))
            {
                string[] strParts = strMessage.Split(',');
                // Dial carries the number first: "Dial,0123,Ann,S1" gives number "0123", user
                // "Ann", study "S1".
                if (strParts.Length < 4)
                {
                    MessageBox.Show("ProcessMessage: Dial command missing parameters: " + strMessage);
                    return;
                }
                string StrPhoneNumber = strParts[1];
                string StrUserName = strParts[2];
                string StrStudyId = strParts[3];

                UserDetails ud = FindUser(StrUserName, StrStudyId);
                ud.StrPhoneNumber = StrPhoneNumber;
                ud.WsStatus = WinsockStatus.DialRequested;

            }
            else if (strMessage.StartsWith("Ready,"))
            {
                string[] strParts = strMessage.Split(',');
                if (strParts.Length < 3)
                {
                    MessageBox.Show("ProcessMessage: Ready command missing parameters: " + strMessage);
                    return;
                }
                string StrUserName = strParts[1];
                string StrStudyId = strParts[2];

                UserDetails ud = FindUser(StrUserName, StrStudyId);
                ud.WsStatus = WinsockStatus.ReadyForCall;

                // Only Ready stores the socket, so PutThrough can send only to a user whose Ready
                // has been received.
                ud.SocketWorker = SocketWorker;
                ud.StrPhoneNumber = "";
                this.Dispatcher.BeginInvoke(dpNormal, new InvokeDelegate(this.UpdateUsers));
            }
            else if (strMessage.StartsWith("Hangup,") || strMessage.StartsWith("HangUp,"))
            {
                string[] strParts = strMessage.Split(',');
                if (strParts.Length < 4)
                {
                    MessageBox.Show("ProcessMessage: HangUp command missing parameters: " + strMessage);
                    return;
                }
                string StrPhoneNumber = strParts[1];
                string StrUserName = strParts[2];
                string StrStudyId = strParts[3];

                UserDetails ud = FindUser(StrUserName, StrStudyId);
                // A mismatch is only reported; the state still moves to HungUp and the number is
                // cleared.
                if (ud.StrPhoneNumber != StrPhoneNumber)
                {
                    MessageBox.Show("ProcessMessage: HangUp command phone number mismatch: " + strMessage);
                }
                ud.WsStatus = WinsockStatus.HungUp;
                ud.StrPhoneNumber = "";

            }
            // Messages matching no command fall through to here and only refresh the list.
            this.Dispatcher.BeginInvoke(dpNormal, new InvokeDelegate(this.UpdateUsers));
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        private UserDetails FindUser(string StrUserName, string StrStudyId)
        {
            foreach (UserDetails ud in udList)
            {
                // Name and study ID are compared case-insensitively; "Bob,S1" and "BOB,s1" resolve
                // to the same entry.
                if (String.Compare(ud.StrUserName, StrUserName, true) == 0)
                {
                    if (String.Compare(ud.StrStudyId, StrStudyId, true) == 0)
                    {
                        // Every lookup bumps Sequence, so it records which user was touched most
                        // recently, not creation order.
                        ud.Sequence = ++sequenceNumber;
                         return ud;
                    }
                }
            }
            {
                UserDetails udNew = new UserDetails();
                udNew.Sequence = ++sequenceNumber;
                udNew.StrUserName = StrUserName;
                udNew.StrStudyId = StrStudyId;
                udNew.WsStatus = WinsockStatus.NotInUse;
    
                // Lookups run on pool threads one at a time, and the new entry is added on the GUI
                // thread before this one returns, so the next lookup for the same user finds it.
                this.Dispatcher.Invoke(dpHigh, new DelegateAddUser(AddToUserList), udNew);
                return udNew;
            }
        }
        internal delegate void DelegateAddUser(UserDetails ud);
        private void AddToUserList(UserDetails udNew)
        {
            udList.Add(udNew);
        }

        private void PutThrough_Click(object sender, RoutedEventArgs e)
        {
            // Check telephone number has been entered
            string StrTelNo = TelNo.Text.Trim();
            
            if (string.IsNullOrEmpty(StrTelNo))
            {
                MessageBox.Show("Set telephone number first");
                return;
            }
            
            UserDetails ud = (UserDetails)StatusList.SelectedItem;
            if (ud == null)
            {
                MessageBox.Show("Select the user first");
                return;
            }
            // The state is checked again on click because it may have changed since the row was
            // selected.
            if (ud.WsStatus != WinsockStatus.ReadyForCall)
            {
                MessageBox.Show("Selected user not ready for a call");
                return;
            }
            ud.StrPhoneNumber = StrTelNo;
            ud.WsStatus = WinsockStatus.CallPutThrough;
            // Example: number "0123" is sent as "Called,0123," followed by a NUL character, all
            // UTF-8 encoded.
            string strReturnWithComma = "Called," + StrTelNo + ",";
            strReturnWithComma += "\0";
            byte[] dataBuffer = Encoding.UTF8.GetBytes(strReturnWithComma);
            // Send is synchronous on the GUI thread; a dropped connection is reported.
            try
            {
                ud.SocketWorker.Send(dataBuffer, 0, dataBuffer.Length, SocketFlags.None);
            }
            catch (SocketException se)
            {
                MessageBox.Show(se.Message);
            }
            this.Dispatcher.BeginInvoke(dpNormal, new InvokeDelegate(this.UpdateUsers));
        }
    }
}
