using System;
using System.IO;
using System.Windows.Forms;

namespace BelriMex.DeviceAPI.Example
{
    static class Program
    {
        static void Main(string[] args)
        {
            Device device = args.Length >= 2 ? (Device)new FTPDevice(args[0], int.Parse(args[1])) : new iPhoneDevice();
            device.Connected += (sender, connected) =>
            {
                if (args.Length > 2)
                    sender.Copy(args[2], "/" + Path.GetFileName(args[2]), (done, total) => Console.WriteLine("Copied {0} of {1} bytes", done, total));
                Console.WriteLine("Folders: " + string.Join(", ", sender.GetDirectories("")));
                Console.WriteLine("Files: " + string.Join(", ", sender.GetFiles("")));
                if (sender is FTPDevice)
                    Application.Exit();
            };
            device.Disconnected += (sender, connected) =>
            {
                Console.WriteLine("Disconnected");
                Application.Exit();
            };
            Application.Run();
        }
    }
}
