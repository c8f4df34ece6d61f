// Stand-in for the Zalsaria field device (hardware, not rebuilt): serves one device on a serial port.
using System;
using System.Threading;

namespace ZalsariaStandIn
{
    public static class Program
    {
        /// <summary>
        /// dotnet run --project stubs/ZalsariaDevice -- PORT [BAUD] [ADDRESS]; serves until Enter
        /// or Ctrl+C.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: ZalsariaDevice PORT [BAUD=115200] [ADDRESS=1]");
                return 2;
            }
            int baudRate = args.Length > 1 ? int.Parse(args[1]) : 115200;
            byte address = args.Length > 2 ? byte.Parse(args[2]) : (byte)1;
            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            using (ZalsariaDevice device = new ZalsariaDevice(address))
            {
                device.Start(args[0], baudRate);
                Console.WriteLine("Zalsaria stand-in: address " + address + " on " + args[0] + " at " + baudRate + " baud. Enter or Ctrl+C stops it.");
                Thread input = new Thread(() =>
                {
                    // End of input (no console) leaves Ctrl+C as the only way out.
                    if (Console.ReadLine() != null)
                    {
                        stop.Set();
                    }
                });
                input.IsBackground = true;
                input.Start();
                stop.WaitOne();
            }
            return 0;
        }
    }
}
