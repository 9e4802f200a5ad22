using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BelriMex.DeviceAPI;
using Xunit;

public class FtpServer : IDisposable
{
    public readonly string Dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    public readonly int Port;
    readonly Process server;

    public FtpServer()
    {
        Directory.CreateDirectory(Dir);
        Port = FreePort();
        server = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-m pyftpdlib -i 127.0.0.1 -p " + Port + " -w -d " + Dir) { UseShellExecute = false, RedirectStandardError = true });
        server.BeginErrorReadLine();
        for (int i = 0; ; i++)
        {
            try
            {
                using (new TcpClient("127.0.0.1", Port))
                    return;
            }
            catch (SocketException) when (i < 100)
            {
                Thread.Sleep(100);
            }
        }
    }

    public static int FreePort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        server.Kill();
        Directory.Delete(Dir, true);
    }
}

public class FtpDeviceTests : IClassFixture<FtpServer>
{
    readonly FtpServer server;

    public FtpDeviceTests(FtpServer server)
    {
        this.server = server;
    }

    static bool? connect(int port, out FTPDevice device)
    {
        bool? result = null;
        ManualResetEvent done = new ManualResetEvent(false);
        device = new FTPDevice("127.0.0.1", port);
        Thread.Sleep(300);
        device.Connected += (sender, connected) => { result = connected; done.Set(); };
        device.Disconnected += (sender, connected) => { result = connected; done.Set(); };
        done.WaitOne(10000);
        return result;
    }

    string local(string path)
    {
        return Path.Combine(server.Dir, path);
    }

    [Fact]
    public void CopiesAndListsFiles()
    {
        FTPDevice device;
        Assert.True(connect(server.Port, out device));
        Assert.True(device.CreateDirectory("/copy"));
        device.CreateDirectory("/copy/sub");
        device.CreateDirectory("/copy/book.cbd");
        string source = Path.GetTempFileName();
        File.WriteAllText(source, "from a path");
        Assert.True(device.Copy(source, "/copy/one.cbz", null));
        long done = 0, total = 0;
        byte[] data = new byte[100000];
        Assert.True(device.Copy(new MemoryStream(data), "/copy/two.cbz", (d, t) => { done = d; total = t; }));

        Assert.Equal("from a path", File.ReadAllText(local("copy/one.cbz")));
        Assert.Equal(data.Length, new FileInfo(local("copy/two.cbz")).Length);
        Assert.Equal(data.Length, total);
        Assert.Equal(total, done);
        string[] files = device.GetFiles("/copy");
        Array.Sort(files);
        Assert.Equal(new[] { "book.cbd", "one.cbz", "two.cbz" }, files);
        string[] dirs = device.GetDirectories("/copy");
        Array.Sort(dirs);
        Assert.Equal(new[] { "book.cbd", "sub" }, dirs);
    }

    [Fact]
    public void RenamesDeletesAndCreates()
    {
        FTPDevice device;
        Assert.True(connect(server.Port, out device));
        device.CreateDirectory("/edit");
        device.CreateDirectory("/edit/full");
        device.CreateDirectory("/edit/empty");
        device.Copy(new MemoryStream(Encoding.UTF8.GetBytes("a")), "/edit/a.cbz", null);
        device.Copy(new MemoryStream(Encoding.UTF8.GetBytes("b")), "/edit/full/b.cbz", null);

        Assert.True(device.Rename("/edit/full/b.cbz", "/edit/a.cbz"));
        Assert.Equal("b", File.ReadAllText(local("edit/a.cbz")));
        Assert.False(File.Exists(local("edit/full/b.cbz")));
        Assert.True(device.DeleteFile("/edit/a.cbz"));
        Assert.False(File.Exists(local("edit/a.cbz")));
        Assert.True(device.DeleteDirectory("/edit/empty", false));
        Assert.False(Directory.Exists(local("edit/empty")));
        Assert.True(device.CreateFile("/edit/full/new.cbz"));
        Assert.Equal(0, new FileInfo(local("edit/full/new.cbz")).Length);
        device.CreateDirectory("/edit/full/book.cbd");
        device.CreateFile("/edit/full/book.cbd/page.jpg");

        IOException error = Assert.Throws<IOException>(() => device.DeleteDirectory("/edit/full", false));
        Assert.StartsWith("550", error.Message);
        Assert.True(device.DeleteDirectory("/edit/full", true));
        Assert.False(Directory.Exists(local("edit/full")));
    }

    [Fact]
    public void DisconnectedWhenNothingListens()
    {
        FTPDevice device;
        Assert.False(connect(FtpServer.FreePort(), out device));
    }
}
