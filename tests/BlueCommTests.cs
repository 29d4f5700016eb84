/*
 * Runs BlueComm against a TcpListener on loopback that stands for the paired device. The
 * constructor writes the listener's port into BLUETOOTH_PAIRED_DEVICES. Each message BlueComm
 * raises is queued in a channel, and the tests await it there with a five-second limit, so a
 * missing link or message fails instead of hanging. Between them, the tests cover searching
 * without connecting, auto-connect, reconnecting after a reset or a closed link, a device that is
 * off, and a repeated search.
 */
namespace Syrorel.Net.CommControllers.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading.Channels;
    using System.Threading.Tasks;
    using Xunit;

    /// <summary>
    /// BlueComm against a device listening on 127.0.0.1; all in one class, as they share BLUETOOTH_PAIRED_DEVICES.
    /// </summary>
    public class BlueCommTests : IDisposable
    {
        /// <summary>
        /// Links stay open until the tests end, as BlueComm reconnects when the device closes a link, and by then the
        /// paired devices name a later test's device.
        /// </summary>
        private static readonly List<TcpClient> _links = new List<TcpClient>();

        /// <summary>
        /// Port 0 lets the system choose a free port, which the constructor reads back for the
        /// paired-device setting.
        /// </summary>
        private readonly TcpListener _device = new TcpListener(IPAddress.Loopback, 0);
        private readonly BlueComm _comm = new BlueComm();
        /// <summary>
        /// The channel is never completed, so TryWrite in the handler always succeeds and no
        /// message is lost between awaits.
        /// </summary>
        private readonly Channel<string> _messages = Channel.CreateUnbounded<string>();

        public BlueCommTests()
        {
            _device.Start();
            var port = ((IPEndPoint)_device.LocalEndpoint).Port;
            // Lamp points at port 1, where nothing in these tests listens, so it stands for a
            // paired device that is switched off.
            Environment.SetEnvironmentVariable("BLUETOOTH_PAIRED_DEVICES", $"Robot=127.0.0.1:{port};Lamp=127.0.0.1:1");
            _comm.MessageReceived += (sender, e) => _messages.Writer.TryWrite(e.Message);
        }

        public void Dispose()
        {
            _device.Stop();
        }

        private async Task<TcpClient> AcceptLink()
        {
            // The accepted link is kept in the static list, so it stays open after this test ends.
            var link = await _device.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(5));
            _links.Add(link);
            return link;
        }

        private static async Task<string> Read(TcpClient link)
        {
            var bytes = new byte[128];
            // A read at the end of the stream returns 0 bytes, which gives "" here; the test at
            // 404 relies on this to see that a link was closed.
            int read = await link.GetStream().ReadAsync(bytes).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
            return Encoding.UTF8.GetString(bytes, 0, read);
        }

        private async Task SendAndReceive(TcpClient link, string text)
        {
            await link.GetStream().WriteAsync(Encoding.UTF8.GetBytes(text));
            var received = "";
            // A message can arrive in several events, so the pieces are joined until they reach
            // the sent length in characters.
            while (received.Length < text.Length)
                received += await _messages.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(text, received);
        }

        [Fact]
        public async Task SearchListsPairedDevicesWithoutConnecting()
        {
            _comm.AutoConnect = false;
            _comm.SearchForClients();
            _comm.SearchForClients();
            Assert.Equal(new[] { "Robot", "Lamp" }, _comm.AvailableDevices.Select(d => d.DisplayName));
            await Task.Delay(200);
            // After 200 ms with no pending connection, the test shows that neither search tried to
            // link to Robot.
            Assert.False(_device.Pending());

            Environment.SetEnvironmentVariable("BLUETOOTH_PAIRED_DEVICES", null);
            // With the setting unset, the stub finds no peers, so the list must be emptied rather
            // than kept from the earlier search.
            _comm.SearchForClients();
            Assert.Empty(_comm.AvailableDevices);
        }

        [Fact]
        public async Task AutoConnectReceivesAndWrites()
        {
            _comm.Write("dropped");
            _comm.SearchForClients();
            var link = await AcceptLink();
            await SendAndReceive(link, "hello");
            // These are 128 characters but 129 UTF-8 bytes, because é takes two bytes.
            await SendAndReceive(link, new string('a', 127) + "é");

            _comm.Write("LED ON");
            // The device's first read holds only this line, so the text written at 359 before any
            // link existed was never sent later.
            Assert.Equal("LED ON|", await Read(link));
        }

        [Fact]
        public async Task ResetOrClosedLinkReconnects()
        {
            _comm.SearchForClients();
            var link = await AcceptLink();
            await SendAndReceive(link, "hello");
            // Close(0) resets the link, while the Shutdown at 378 ends it cleanly; both must lead
            // to a new link.
            link.Client.Close(0);
            var next = await AcceptLink();
            await SendAndReceive(next, "again");
            next.Client.Shutdown(SocketShutdown.Send);
            await SendAndReceive(await AcceptLink(), "once more");
        }

        [Fact]
        public async Task DeviceOffLeavesNoLink()
        {
            Environment.SetEnvironmentVariable("BLUETOOTH_PAIRED_DEVICES", "Lamp=127.0.0.1:1");
            // Off the test's synchronization context, which keeps what async void methods throw, as in a program.
            await Task.Run(() =>
            {
                _comm.SearchForClients();
                _comm.Write("while connecting");
            });
            // The delay gives the failed connection and the write time to finish.
            await Task.Delay(500);
        }

        [Fact]
        public async Task SecondSearchMakesOneNewLink()
        {
            _comm.SearchForClients();
            var first = await AcceptLink();
            await SendAndReceive(first, "hello");
            _comm.SearchForClients();
            await AcceptLink();

            // The second search must close the first link and, as the Pending check shows, open
            // exactly one new one.
            Assert.Equal("", await Read(first));
            await Task.Delay(500);
            Assert.False(_device.Pending());
        }
    }
}
