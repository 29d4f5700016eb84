// Stand-in for the paired Bluetooth device: listens on 127.0.0.1:<port>, takes one link after another, prints what
// each link sends and sends each line typed on standard input to the current link.
namespace Syrorel.Net.CommControllers.Device
{
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    class Program
    {
        static NetworkStream _link;

        static void Main(string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            new Thread(SendTypedLines) { IsBackground = true }.Start();
            while (true)
            {
                using (var client = listener.AcceptTcpClient())
                {
                    Console.WriteLine("Link opened");
                    _link = client.GetStream();
                    var bytes = new byte[128];
                    int read;
                    try
                    {
                        while ((read = _link.Read(bytes, 0, bytes.Length)) > 0)
                            Console.WriteLine(Encoding.UTF8.GetString(bytes, 0, read));
                    }
                    catch (Exception)
                    {
                    }
                    Console.WriteLine("Link closed");
                }
            }
        }

        static void SendTypedLines()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                try
                {
                    _link?.Write(Encoding.UTF8.GetBytes(line));
                }
                catch (Exception)
                {
                    Console.WriteLine("No link");
                }
            }
        }
    }
}
