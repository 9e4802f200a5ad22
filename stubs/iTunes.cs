// Stand-in for the iTunes MobileDevice wrapper: Apple's iTunesMobileDevice.dll and an iPhone on USB
// cannot be had here. It serves the folder named by the setting IPHONE_ROOT as the phone's file system.
using System;
using System.IO;
using System.Threading;

namespace BelriMex.DeviceAPI.iTunes
{
    public delegate void ConnectEventHandler(object sender, ConnectEventArgs args);

    public class ConnectEventArgs : EventArgs
    {
    }

    public static class MobileDevice
    {
        public static int AMDeviceDisconnect(ref IntPtr handle)
        {
            handle = IntPtr.Zero;
            return 0;
        }
    }

    public class iPhone
    {
        public IntPtr iPhoneHandle;
        public event ConnectEventHandler Connect;
        public event ConnectEventHandler Disconnect;
        private string root;
        private string watched;

        public iPhone(bool jailbroken)
        {
            string phone = Environment.GetEnvironmentVariable("IPHONE_ROOT");
            if (phone == null)
                throw new IOException("iTunes MobileDevice library not found (IPHONE_ROOT is not set)");
            root = jailbroken ? phone : Path.Combine(phone, "private/var/mobile/Media");
            watched = jailbroken ? Path.Combine(phone, "private/var/mobile/Applications") : root;
            new Thread(watch) { IsBackground = true }.Start();
        }

        private void watch()
        {
            bool connected = false;
            while (true)
            {
                Thread.Sleep(200);
                if (Directory.Exists(watched) == connected)
                    continue;
                connected = !connected;
                iPhoneHandle = connected ? new IntPtr(1) : IntPtr.Zero;
                ConnectEventHandler handler = connected ? Connect : Disconnect;
                if (handler != null)
                    handler(this, new ConnectEventArgs());
            }
        }

        internal string local(string path)
        {
            return root + path;
        }

        public bool Exists(string path)
        {
            return File.Exists(local(path)) || Directory.Exists(local(path));
        }

        public string[] GetDirectories(string path)
        {
            return Array.ConvertAll(Directory.GetDirectories(local(path)), Path.GetFileName);
        }

        public string[] GetFiles(string path)
        {
            return Array.ConvertAll(Directory.GetFiles(local(path)), Path.GetFileName);
        }

        public void CreateDirectory(string path)
        {
            Directory.CreateDirectory(local(path));
        }

        public void DeleteDirectory(string path, bool recursive)
        {
            Directory.Delete(local(path), recursive);
        }

        public void DeleteFile(string path)
        {
            File.Delete(local(path));
        }

        public void Rename(string source, string dest)
        {
            Directory.Move(local(source), local(dest));
        }

        public void CreateFile(string path)
        {
            File.Create(local(path)).Dispose();
        }

        public void GetFileInfo(string path, out ulong size, out bool directory)
        {
            directory = Directory.Exists(local(path));
            size = directory ? 0 : (ulong)new FileInfo(local(path)).Length;
        }

        public bool Copy(Stream source, string dest)
        {
            return Copy(source, dest, null);
        }

        public bool Copy(Stream source, string dest, FileProgress progress)
        {
            using (Stream file = File.Create(local(dest)))
            {
                byte[] buffer = new byte[8192];
                int count;
                while ((count = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    file.Write(buffer, 0, count);
                    if (progress != null)
                        progress(file.Length, source.Length);
                }
            }
            return true;
        }
    }

    public class iPhoneFile : FileStream
    {
        private iPhoneFile(string path, FileMode mode, FileAccess access)
            : base(path, mode, access)
        {
        }

        public static iPhoneFile OpenRead(iPhone phone, string path)
        {
            return new iPhoneFile(phone.local(path), FileMode.Open, FileAccess.Read);
        }

        public static iPhoneFile OpenWrite(iPhone phone, string path)
        {
            return new iPhoneFile(phone.local(path), FileMode.Create, FileAccess.Write);
        }
    }
}
