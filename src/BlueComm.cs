namespace Syrorel.Net.CommControllers
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Collections.ObjectModel;
    using System.Runtime.InteropServices.WindowsRuntime;
    using Windows.Foundation;
    using Windows.Storage.Streams;
    using Windows.Networking;
    using Windows.Networking.Proximity;
    using Windows.Networking.Sockets;

    /// <summary>
    /// BlueComm Class
    /// </summary>
    public class BlueComm : ICommController
    {
        StreamSocket _socket;
        private string _receivedBuffer = "";
        private readonly Decoder _decoder = Encoding.UTF8.GetDecoder();


        #region Properties
        /// <summary>
        /// Event handler for message received
        /// </summary>
        public event EventHandler<MessageReceivedEventArgs> MessageReceived;

        /// <summary>
        /// Field _autoConnect
        /// </summary>
        private bool _autoConnect = true;

        /// <summary>
        /// Gets or Sets AutoConnect when available
        /// </summary>
        public bool AutoConnect
        {
            get { return _autoConnect; }
            set { _autoConnect = value; }
        }

        /// <summary>
        /// Field _availableDevices
        /// </summary>
        private ObservableCollection<PeerInformation> _availableDevices = new ObservableCollection<PeerInformation>();

        /// <summary>
        /// Gets or Sets AvailableDevices
        /// </summary>
        public ObservableCollection<PeerInformation> AvailableDevices
        {
            get { return _availableDevices; }
            set
            {
                if (_availableDevices != value)
                    _availableDevices = value;
            }
        }

        /// <summary>
        /// Field _selectedDevice
        /// </summary>
        private PeerInformation _selectedDevice;

        /// <summary>
        /// Gets or Sets SelectedDevice
        /// </summary>
        public PeerInformation SelectedDevice
        {
            get { return _selectedDevice; }
            set
            {
                if (_selectedDevice != value)
                {
                    _selectedDevice = value;
                }
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Method to CloseConnection
        /// </summary>
        private void CloseConnection()
        {
            // Safe to call repeatedly; the field is nulled before the socket is disposed, so later writes see no
            // socket and the read failing on the old socket sees that BlueComm closed it.
            if (_socket != null)
            {
                var socket = _socket;
                _socket = null;
                socket.Dispose();
            }
        }

        /// <summary>
        /// Method to OnMessageReceived
        /// </summary>
        /// <param name="msg"></param>
        protected void OnMessageReceived(string msg)
        {
            // Only the text is passed; no separator splitting is done on received data.
            if (MessageReceived != null)
                MessageReceived(this, new MessageReceivedEventArgs(msg));
        }

        /// <summary>
        /// Method to OpenConnection
        /// </summary>
        private async void OpenConnection()
        {
            // First close any existing socket.
            CloseConnection();

            // Instantiate connection.
            var socket = _socket = new StreamSocket();
            _decoder.Reset();

            try
            {
                // Connect to destination.
                await socket.ConnectAsync(_selectedDevice.HostName, "1");
            }
            catch
            {
                // A device that is off or out of range leaves BlueComm unconnected, unless a later
                // connection has already replaced this socket.
                if (socket == _socket)
                    CloseConnection();
                return;
            }

            // Reading only starts once ConnectAsync has completed.
            WaitForData(socket);
        }

        /// <summary>
        /// Method to SearchForClients
        /// </summary>
        public async void SearchForClients()
        {
            Debug.WriteLine("BlueComm::SearchClients()");
            // Only paired devices are searched for.
            PeerFinder.AlternateIdentities["Bluetooth:Paired"] = "";

            // Look for all paired devices.
            var peers = await PeerFinder.FindAllPeersAsync();

            // Clearing before adding keeps the list free of duplicates from earlier searches.
            AvailableDevices.Clear();

            if (peers.Count == 0)
            {
                Debug.WriteLine("   No paired devices were found.");
            }
            else
            {
                foreach (var peer in peers)
                {
                    _availableDevices.Add(peer);
                }

                // With AutoConnect on, the first paired device is always chosen, replacing any
                // earlier SelectedDevice.
                if (AutoConnect)
                {
                    SelectedDevice = peers[0];
                    OpenConnection();
                }
            }
        }

        /// <summary>
        /// Method to WaitForData
        /// </summary>
        /// <param name="socket"></param>
        private async void WaitForData(StreamSocket socket)
        {
            try
            {
                var bytes = new byte[128];
                // A partial read may fill fewer than 128 bytes; the returned buffer holds just the bytes read.
                var buffer = await socket.InputStream.ReadAsync(bytes.AsBuffer(), (uint)bytes.Length, InputStreamOptions.Partial);
                bytes = buffer.ToArray();
                // No bytes means the device closed the link, which ends the loop as a failed read does.
                if (bytes.Length == 0)
                    throw new EndOfStreamException();
                // The decoder keeps the start of a multi-byte UTF-8 character split across two reads
                // until the rest arrives.
                var chars = new char[_decoder.GetCharCount(bytes, 0, bytes.Length)];
                _decoder.GetChars(bytes, 0, bytes.Length, chars, 0);
                string msg = new string(chars);
                OnMessageReceived(msg);
                // Only a successful read schedules the next one on the same socket.
                WaitForData(socket);
            }
            catch
            {
                // A read failure ends this socket's loop; unless BlueComm closed the socket itself, it
                // triggers a fresh search, and with AutoConnect that reconnects.
                if (socket == _socket)
                    SearchForClients();
            }
        }

        /// <summary>
        /// Method to Write
        /// </summary>
        /// <param name="str"></param>
        public async void Write(string str)
        {
            // Writes before a connection exists are dropped silently.
            if (_socket != null)
            {
                // The "|" separator is appended to every message, so callers pass text without it.
                var package = GetBufferFromByteArray(Encoding.UTF8.GetBytes(str + "|"));
                try
                {
                    await _socket.OutputStream.WriteAsync(package);
                }
                catch
                {
                    // A write on a link that is not yet connected or has dropped is lost as well; the
                    // read loop handles the lost link.
                }
            }
        }

        /// <summary>
        /// Method to GetBufferFromByteArray
        /// </summary>
        /// <param name="package"></param>
        /// <returns></returns>
        IBuffer GetBufferFromByteArray(byte[] package)
        {
            using (DataWriter dw = new DataWriter())
            {
                dw.WriteBytes(package);
                // Detaching hands the buffer out before the writer is disposed.
                return dw.DetachBuffer();
            }
        }
        #endregion
    }
}
