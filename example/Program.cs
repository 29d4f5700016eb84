namespace Syrorel.Net.CommControllers.Example
{
    using System;

    /// <summary>
    /// Uses BlueComm as a caller would: lists the paired devices, prints what the device sends and writes each line
    /// typed to it.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            var comm = new BlueComm();
            comm.MessageReceived += (sender, e) => Console.WriteLine("Received: " + e.Message);
            comm.SearchForClients();
            foreach (var device in comm.AvailableDevices)
                Console.WriteLine("Paired: " + device.DisplayName);

            string line;
            while ((line = Console.ReadLine()) != null)
                comm.Write(line);
        }
    }
}
