/*
 * Presents a phone as a Device whose paths all sit under ROOT, and also runs a one-shot updater
 * through a second connection. On each normal connect, a pool thread waits 500 ms and then ends
 * the application with a message unless the second connection has already fired. When the second
 * connection fires, it searches the application folders for the target app, copies every file from
 * a "files" folder beside the module into that app, reports the result and exits. The Device
 * operations add ROOT and delegate to phone.
 */
using System;
using BelriMex.DeviceAPI.iTunes;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace BelriMex.DeviceAPI
{
    public class iPhoneDevice : Device
    {
        private const string ROOT = "/DCIM/.Comics";
        private const string JailBrokenRoot = "/private/var/mobile/Applications";

        public iPhone phone;
        private iPhone jailbroken;
        event ConnectionDelegate connected;
        event ConnectionDelegate disconnected;

        /// <summary>
        /// Once true it stays true, and the || short-circuit skips later process calls, so only the
        /// first matching app folder is updated.
        /// </summary>
        bool legal = false;
        bool isJailbroken = false;

        public iPhoneDevice()
        {
            try
            {
                phone = new iPhone(false);
                jailbroken = new iPhone(true);
                
                jailbroken.Connect += new ConnectEventHandler(jailbroken_Connect);
                phone.Connect += new ConnectEventHandler(phone_Connect);
                phone.Disconnect += new ConnectEventHandler(phone_Disconnect);
            }
            catch (IOException e)
            {
                // Only IOException is wrapped; other failures propagate unchanged.
                throw new DeviceFailedException("Unable to find itunes API", e);
            }
        }
        /// <summary>
        /// Sets isJailbroken first so the delayed check in testJB can see it. It then searches each
        /// container under JailBrokenRoot, then /Applications, and ends by disconnecting this
        /// handle.
        /// </summary>
        private void jailbroken_Connect(object sender, ConnectEventArgs args)
        {
            isJailbroken = true;
            jailbroken.Exists("/");

            string[] apps = jailbroken.GetDirectories(JailBrokenRoot);
            foreach (string app in apps)
            {
                string appdir = JailBrokenRoot + "/" + app;
                legal = legal || process(appdir, false);
            }
            legal = legal || process("/Applications", true);
            if (legal)
                Show("Update successful, you may need to restart your device in order for the changes to take effect");
            else
                Show("Unable to find Comic Reader Mobi");
            MobileDevice.AMDeviceDisconnect(ref jailbroken.iPhoneHandle); 
        }
        /// <summary>
        /// Looks for the first subfolder whose name contains the target app name. Folders
        /// containing "Lite" are skipped even when they also match. The result comes from testNew,
        /// or is false when nothing matches.
        /// </summary>
        private bool process(string appdir, bool alwaysfail)
        {
            string[] files = jailbroken.GetDirectories(appdir);
            foreach (string file in files)
            {
                if (file.Contains("Lite"))
                {
                    continue;
                }
                if (file.Contains("Comic Reader Mobi"))
                {
                    appdir += "/" + file;
                    return testNew(appdir, alwaysfail);
                }
            }
            return false;
        }
        /// <summary>
        /// Reads the whole local file into memory and copies it to dir under its own file name; for
        /// example, files\a.png goes to dir + "/a.png".
        /// </summary>
        private void replace(string file, string dir)
        {
            byte[] data = File.ReadAllBytes(file);
            var stream = new MemoryStream(data);
            jailbroken.Copy(stream, dir + "/" + Path.GetFileName(file));
        }

        /// <summary>
        /// The update folder is "files" next to the loaded module. If it is missing, the user is
        /// told and false is returned. Otherwise only its top-level files, not subfolders, are
        /// copied, and the method returns true.
        /// </summary>
        private bool testNew(string dir, bool fail)
        {
            string folder = Path.GetDirectoryName(this.GetType().Module.FullyQualifiedName);
            folder = Path.Combine(folder, "files");

            if (!Directory.Exists(folder))
            {
                Show("Can't find update files. Please extract all the files into a directory");
                return false;
            }
            string[] files = Directory.GetFiles(folder);
            foreach (string file in files)
            {
                replace(file, dir);
            }
            return true;
        }
        /// <summary>
        /// Each message is followed by Application.Exit, so every caller of Show ends the run.
        /// </summary>
        private void Show(string message)
        {
            MessageBox.Show(message);
            Application.Exit();
        }
        void phone_Disconnect(object sender, ConnectEventArgs args)
        {
 
            if (disconnected != null)
                disconnected(this, true);
        }

        /// <summary>
        /// The pool thread gives jailbroken_Connect 500 ms to set isJailbroken. Meanwhile ROOT is
        /// created before Connected subscribers run, so relative Device paths have a base.
        /// </summary>
        void phone_Connect(object sender, ConnectEventArgs args)
        {
            Console.WriteLine("Connected");
            ThreadPool.QueueUserWorkItem(new WaitCallback(this.testJB));
            phone.CreateDirectory(ROOT);
            if (connected != null)
                connected(this, true);
        }
        private void testJB(object o)
        {
            Thread.Sleep(500);
            if (!isJailbroken)
            {
                Show("The device does not appear to be jailbroken. If it is, try installing 'afc2add' in Cydia");
            }
        }

        /// <summary>
        /// Unlike FTPDevice, adding a handler does not replay an earlier connection; a late handler
        /// waits for the next one.
        /// </summary>
        public event ConnectionDelegate Connected
        {
            add
            {
                lock (this)
                {
                    connected += value;
                }
            }
            remove
            {
                lock (this)
                {
                    connected -= value;
                }
            }
        }
        public event ConnectionDelegate Disconnected
        {
            add
            {
                lock (this)
                {
                    disconnected += value;
                }
            }
            remove
            {
                lock (this)
                {
                    disconnected -= value;
                }
            }
        }

        public bool DeleteDirectory(string dir, bool recursive)
        {
            phone.DeleteDirectory(ROOT + dir, recursive);
            return true;
        }

        /// <summary>
        /// A .cbd entry is deleted as a directory, recursively, and DeleteDirectory adds ROOT
        /// itself, so file is passed on unprefixed.
        /// </summary>
        public bool DeleteFile(string file)
        {
            if (file.EndsWith(".cbd"))
            {
                return DeleteDirectory(file, true);
            }
            else
            {
                phone.DeleteFile(ROOT + file);
                return true;
            }
        }

        public bool Rename(string source, string dest)
        {    
            phone.Rename(ROOT + source, ROOT + dest);
            return true;
        }

        public bool CreateFile(string file)
        {
            file = ROOT + file;

            phone.CreateFile(file);
            return true;
        }

        public bool CreateDirectory(string dir)
        {
            phone.CreateDirectory(ROOT + dir);
            return true;
        }


        public string[] GetFiles(string dir)
        {
            return phone.GetFiles(ROOT + dir);
        }

        public string[] GetDirectories(string dir)
        {
            return phone.GetDirectories(ROOT + dir);
        }


        /// <summary>
        /// ROOT is added only here, so the path overload must pass dest unchanged.
        /// </summary>
        public bool Copy(Stream source, string dest, FileProgress progress)
        {
            dest = ROOT + dest;
            return phone.Copy(source, dest, progress);
        }

        public bool Copy(string source, string dest, FileProgress progress)
        {
            using (Stream stream = File.OpenRead(source))
                return Copy(stream, dest, progress);
        }


        /// <summary>
        /// The buffer length comes from the size GetFileInfo reports, and a single Read call fills
        /// it; for example, a reported size of 1024 gives a 1024-byte array.
        /// </summary>
        public byte[] ReadFile(string path)
        {
            path = ROOT + path;
            bool isdir;
            iPhoneFile file = iPhoneFile.OpenRead(phone, path);
            ulong size;
            phone.GetFileInfo(path, out size, out isdir);
            byte[] data = new byte[size];
            file.Read(data, 0, data.Length);
            file.Close();
            return data; 
        }

        /// <summary>
        /// The whole array goes in one Write call, and the file is closed only if that call
        /// returns.
        /// </summary>
        public void WriteFile(string path, byte[] data)
        {
            path = ROOT + path;
            iPhoneFile file = iPhoneFile.OpenWrite(phone, path);
            file.Write(data, 0, data.Length);
            file.Close();
        }
    }
}
