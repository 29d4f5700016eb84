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
        /// Links stay open until the tests end, as BlueComm reads a link that the device closed as endless empty messages.
        /// </summary>
        private static readonly List<TcpClient> _links = new List<TcpClient>();

        private readonly TcpListener _device = new TcpListener(IPAddress.Loopback, 0);
        private readonly BlueComm _comm = new BlueComm();
        private readonly Channel<string> _messages = Channel.CreateUnbounded<string>();

        public BlueCommTests()
        {
            _device.Start();
            var port = ((IPEndPoint)_device.LocalEndpoint).Port;
            Environment.SetEnvironmentVariable("BLUETOOTH_PAIRED_DEVICES", $"Robot=127.0.0.1:{port};Lamp=127.0.0.1:1");
            _comm.MessageReceived += (sender, e) => _messages.Writer.TryWrite(e.Message);
        }

        public void Dispose()
        {
            _device.Stop();
        }

        private async Task<TcpClient> AcceptLink()
        {
            var link = await _device.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(5));
            _links.Add(link);
            return link;
        }

        private static async Task<string> Read(TcpClient link)
        {
            var bytes = new byte[128];
            int read = await link.GetStream().ReadAsync(bytes).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
            return Encoding.UTF8.GetString(bytes, 0, read);
        }

        private async Task SendAndReceive(TcpClient link, string text)
        {
            await link.GetStream().WriteAsync(Encoding.UTF8.GetBytes(text));
            Assert.Equal(text, await _messages.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(5)));
        }

        [Fact]
        public async Task SearchListsPairedDevicesWithoutConnecting()
        {
            _comm.AutoConnect = false;
            _comm.SearchForClients();
            _comm.SearchForClients();
            Assert.Equal(new[] { "Robot", "Lamp" }, _comm.AvailableDevices.Select(d => d.DisplayName));
            await Task.Delay(200);
            Assert.False(_device.Pending());

            Environment.SetEnvironmentVariable("BLUETOOTH_PAIRED_DEVICES", null);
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

            _comm.Write("LED ON");
            Assert.Equal("LED ON|", await Read(link));
        }

        [Fact]
        public async Task ResetLinkReconnects()
        {
            _comm.SearchForClients();
            var link = await AcceptLink();
            await SendAndReceive(link, "hello");
            link.Client.Close(0);
            var next = await AcceptLink();
            await SendAndReceive(next, "again");
        }

        [Fact]
        public async Task SecondSearchMakesOneNewLink()
        {
            _comm.SearchForClients();
            var first = await AcceptLink();
            await SendAndReceive(first, "hello");
            _comm.SearchForClients();
            await AcceptLink();

            Assert.Equal("", await Read(first));
            await Task.Delay(500);
            Assert.False(_device.Pending());
        }
    }
}
