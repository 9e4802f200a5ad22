using System;
using System.IO;

namespace BelriMex.DeviceAPI
{
    public delegate void ConnectionDelegate(Device device, bool connected);
    public delegate void FileProgress(long done, long total);

    public interface Device
    {
        event ConnectionDelegate Connected;
        event ConnectionDelegate Disconnected;
        bool DeleteDirectory(string dir, bool recursive);
        bool DeleteFile(string file);
        bool CreateFile(string file);
        bool Rename(string source, string dest);
        bool CreateDirectory(string dir);
        void WriteFile(string file, byte[] data);
        byte[] ReadFile(string file);
        string[] GetFiles(string dir);
        string[] GetDirectories(string dir);
        bool Copy(Stream source, string dest, FileProgress progress);
        bool Copy(string source, string dest, FileProgress progress);
    }

    public class DeviceFailedException : Exception
    {
        public DeviceFailedException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
