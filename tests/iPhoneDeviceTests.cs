using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using BelriMex.DeviceAPI;
using Xunit;

public class iPhoneDeviceTests
{
    static readonly string files = Path.Combine(Path.GetDirectoryName(typeof(iPhoneDevice).Module.FullyQualifiedName), "files");

    static string phone(bool jailbroken)
    {
        string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(Path.Combine(root, "private/var/mobile/Media"));
        Directory.CreateDirectory(Path.Combine(root, "Applications"));
        string apps = Path.Combine(root, jailbroken ? "private/var/mobile/Applications/ABC" : "Applications");
        Directory.CreateDirectory(Path.Combine(apps, "Comic Reader Mobi.app"));
        Directory.CreateDirectory(Path.Combine(apps, "Comic Reader Mobi Lite.app"));
        Environment.SetEnvironmentVariable("IPHONE_ROOT", root);
        return root;
    }

    static int closeForms()
    {
        Form[] forms = Application.OpenForms.Cast<Form>().ToArray();
        foreach (Form form in forms)
            form.Invoke(new Action(form.Close));
        return forms.Length;
    }

    static void closeMessage()
    {
        for (int i = 0; i < 100; i++)
        {
            if (closeForms() > 0)
                return;
            Thread.Sleep(100);
        }
        throw new TimeoutException("no message was shown");
    }

    [Fact]
    public void FileCallsActUnderComicsFolderOfUnjailbrokenPhone()
    {
        string root = phone(false);
        string comics = Path.Combine(root, "private/var/mobile/Media/DCIM/.Comics");
        iPhoneDevice device = new iPhoneDevice();
        ManualResetEvent connected = new ManualResetEvent(false);
        device.Connected += (sender, isConnected) => connected.Set();
        Assert.True(connected.WaitOne(5000));
        Assert.True(Directory.Exists(comics));

        device.CreateDirectory("/book.cbd");
        long done = 0, total = 0;
        device.Copy(new MemoryStream(new byte[20000]), "/book.cbd/page.jpg", (d, t) => { done = d; total = t; });
        Assert.Equal(20000, new FileInfo(Path.Combine(comics, "book.cbd/page.jpg")).Length);
        Assert.Equal(20000, total);
        Assert.Equal(total, done);
        device.WriteFile("/list.txt", Encoding.UTF8.GetBytes("written"));
        Assert.Equal("written", Encoding.UTF8.GetString(device.ReadFile("/list.txt")));
        device.WriteFile("/list.txt", Encoding.UTF8.GetBytes("again"));
        Assert.Equal(new[] { "book.cbd" }, device.GetDirectories(""));
        Assert.Equal(new[] { "list.txt" }, device.GetFiles(""));
        device.Rename("/list.txt", "/renamed.txt");
        Assert.True(File.Exists(Path.Combine(comics, "renamed.txt")));
        device.DeleteFile("/renamed.txt");
        Assert.False(File.Exists(Path.Combine(comics, "renamed.txt")));
        device.DeleteFile("/book.cbd");
        Assert.False(Directory.Exists(Path.Combine(comics, "book.cbd")));
        device.CreateDirectory("/old");
        device.DeleteDirectory("/old", false);
        Assert.False(Directory.Exists(Path.Combine(comics, "old")));

        closeMessage();
        Assert.Empty(Directory.GetFiles(Path.Combine(root, "Applications/Comic Reader Mobi.app")));
    }

    [Fact]
    public void JailbrokenPhoneGetsFullAppUpdated()
    {
        if (Directory.Exists(files))
            Directory.Delete(files, true);
        phone(true);
        object crash = null;
        AppDomain.CurrentDomain.UnhandledException += (sender, args) => crash = args.ExceptionObject;
        new iPhoneDevice();
        closeMessage();
        Thread.Sleep(1000);
        Assert.Null(crash);
        closeForms();

        Directory.CreateDirectory(files);
        File.WriteAllText(Path.Combine(files, "ComicReader"), "new build");
        string apps = Path.Combine(phone(true), "private/var/mobile/Applications/ABC");
        new iPhoneDevice();

        closeMessage();
        Assert.Equal("new build", File.ReadAllText(Path.Combine(apps, "Comic Reader Mobi.app/ComicReader")));
        Assert.Empty(Directory.GetFiles(Path.Combine(apps, "Comic Reader Mobi Lite.app")));
    }

    [Fact]
    public void NoiTunesGivesDeviceFailedException()
    {
        Environment.SetEnvironmentVariable("IPHONE_ROOT", null);
        Assert.Throws<DeviceFailedException>(() => new iPhoneDevice());
    }
}
