// Stand-in for the Windows Runtime (Windows Phone) calls that BlueComm makes, so that the library builds and runs
// on Linux. The paired Bluetooth devices are the setting BLUETOOTH_PAIRED_DEVICES ("Name=host:port;Name=host:port"),
// and a TCP connection to host:port stands for the RFCOMM link.
namespace Windows.Foundation
{
}

namespace Windows.Networking
{
    /// <summary>
    /// Address of a device, as host:port.
    /// </summary>
    public class HostName
    {
        public HostName(string hostName)
        {
            CanonicalName = hostName;
        }

        public string CanonicalName { get; private set; }
    }
}

namespace Windows.Networking.Proximity
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    /// <summary>
    /// Finds the paired devices named by BLUETOOTH_PAIRED_DEVICES.
    /// </summary>
    public static class PeerFinder
    {
        public static IDictionary<string, string> AlternateIdentities { get; } = new Dictionary<string, string>();

        public static Task<IReadOnlyList<PeerInformation>> FindAllPeersAsync()
        {
            var peers = new List<PeerInformation>();
            if (AlternateIdentities.ContainsKey("Bluetooth:Paired"))
            {
                var devices = Environment.GetEnvironmentVariable("BLUETOOTH_PAIRED_DEVICES") ?? "";
                foreach (var device in devices.Split(';', StringSplitOptions.RemoveEmptyEntries))
                {
                    var parts = device.Split('=', 2);
                    peers.Add(new PeerInformation { DisplayName = parts[0], HostName = new HostName(parts[1]) });
                }
            }
            return Task.FromResult<IReadOnlyList<PeerInformation>>(peers);
        }
    }

    /// <summary>
    /// A paired device.
    /// </summary>
    public class PeerInformation
    {
        public string DisplayName { get; set; }

        public HostName HostName { get; set; }
    }
}

namespace Windows.Networking.Sockets
{
    using System;
    using System.Net.Sockets;
    using System.Threading.Tasks;
    using Windows.Storage.Streams;

    /// <summary>
    /// The link to a device, over TCP.
    /// </summary>
    public class StreamSocket : IDisposable
    {
        private readonly TcpClient _client = new TcpClient();

        public SocketStream InputStream { get; private set; }

        public SocketStream OutputStream
        {
            get { return InputStream; }
        }

        public async Task ConnectAsync(HostName remoteHostName, string remoteServiceName)
        {
            var address = remoteHostName.CanonicalName.Split(':');
            await _client.ConnectAsync(address[0], int.Parse(address[1]));
            InputStream = new SocketStream(_client.GetStream());
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}

namespace Windows.Storage.Streams
{
    using System;
    using System.Collections.Generic;
    using System.Net.Sockets;
    using System.Threading.Tasks;

    public interface IBuffer
    {
        byte[] Bytes { get; }
    }

    internal record ArrayBuffer(byte[] Bytes) : IBuffer;

    public enum InputStreamOptions
    {
        Partial
    }

    /// <summary>
    /// Reads and writes the bytes of a link.
    /// </summary>
    public class SocketStream
    {
        private readonly NetworkStream _stream;

        public SocketStream(NetworkStream stream)
        {
            _stream = stream;
        }

        /// <summary>
        /// Reads up to count bytes into the buffer and returns what has arrived; nothing at the end of the stream.
        /// </summary>
        public async Task<IBuffer> ReadAsync(IBuffer buffer, uint count, InputStreamOptions options)
        {
            int read = await _stream.ReadAsync(buffer.Bytes, 0, (int)count);
            return new ArrayBuffer(buffer.Bytes[..read]);
        }

        public Task WriteAsync(IBuffer buffer)
        {
            return _stream.WriteAsync(buffer.Bytes, 0, buffer.Bytes.Length);
        }
    }

    /// <summary>
    /// Collects bytes into a buffer.
    /// </summary>
    public class DataWriter : IDisposable
    {
        private readonly List<byte> _bytes = new List<byte>();

        public void WriteBytes(byte[] value)
        {
            _bytes.AddRange(value);
        }

        public IBuffer DetachBuffer()
        {
            var buffer = new ArrayBuffer(_bytes.ToArray());
            _bytes.Clear();
            return buffer;
        }

        public void Dispose()
        {
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    using global::Windows.Storage.Streams;

    public static class WindowsRuntimeBufferExtensions
    {
        /// <summary>
        /// Wraps the array, so that a read into the buffer lands in it.
        /// </summary>
        public static IBuffer AsBuffer(this byte[] source)
        {
            return new ArrayBuffer(source);
        }

        /// <summary>
        /// Copies the bytes that the buffer holds.
        /// </summary>
        public static byte[] ToArray(this IBuffer source)
        {
            return source.Bytes[..];
        }
    }
}
