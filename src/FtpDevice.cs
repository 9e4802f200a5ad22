/*
 * Exposes an FTP server as a Device. The constructor starts an anonymous login on a pool thread,
 * and the result sets state and raises Connected or Disconnected. Every file operation holds the
 * mutex, because the client keeps one current directory that each operation changes before it
 * acts. Listings parse Unix-style lines to tell files from directories, and uploads first change
 * into the destination's parent folder.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using BelriMex.DeviceAPI.FTP;
using System.IO;

namespace BelriMex.DeviceAPI
{
    public class FTPDevice : Device
    {
        FtpClient ftp;

        event ConnectionDelegate connected;
        event ConnectionDelegate disconnected;
        /// <summary>
        /// Null while login is pending, then true or false. It is guarded with the delegates under
        /// lock(this), so a handler added just as login finishes is called exactly once, either by
        /// the add accessor or by the raise.
        /// </summary>
        bool? state;
        public event ConnectionDelegate Connected
        {
            add
            {
                lock (this)
                {
                    connected += value;
                    // Replays a known outcome to the new handler only; a handler added while state
                    // is null waits for the raise.
                    if (state == true)
                        value(this, true);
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
                    if (state == false)
                        value(this, false);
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

        /// <summary>
        /// Public, so a caller can hold it across several operations that depend on the shared
        /// current directory.
        /// </summary>
        public object mutex = new object();

        public FTPDevice(string ip, int port)
        {
            ftp = new FtpClient(ip, "anonymous", "", 3, port);
            // The constructor returns before the connection exists, so callers learn the result
            // only through the events.
            ThreadPool.QueueUserWorkItem(this.login);
        }
        /// <summary>
        /// Any exception from Login is reported as a disconnect, and the exception itself is
        /// dropped.
        /// </summary>
        private void login(object o)
        {
            try
            {
                ftp.Login();
                ftp_Connected(null);
            }
            catch (Exception)
            {
                lock (this)
                {
                    state = false;
                    if (disconnected != null)
                        disconnected(this, false);
                }
            }
        }
        public void ftp_Connected(IAsyncResult result)
        {
            lock (this)
            {
                state = true;
                if (this.connected != null)
                    this.connected(this, true);
            }
        }

        /// <summary>
        /// Recursion takes mutex again on the same thread, which Monitor allows. Subfolders are
        /// emptied and removed first, then this folder's files are deleted, then the folder itself
        /// is removed. For example, dir "/a" with subfolder "b" recurses into "/a/b".
        /// </summary>
        public bool DeleteDirectory(string dir, bool recursive)
        {
            lock (mutex)
            {
                if (recursive)
                {
                    foreach (string sub in GetDirectories(dir))
                        DeleteDirectory(dir + "/" + sub, true);
                    foreach (string file in GetFiles(dir))
                        ftp.DeleteFile(dir + "/" + file);
                }
                // Resets to the root so dir is not resolved against the folder that GetDirectories
                // or GetFiles left current.
                ftp.ChangeDir("/");
                ftp.RemoveDir(dir);
                return true;
            }
        }

        public bool DeleteFile(string file)
        {
            lock (mutex)
            {
                ftp.ChangeDir("/");
                ftp.DeleteFile(file);
                return true;
            }
        }

        /// <summary>
        /// Uploads an empty stream through Copy, giving a zero-length file.
        /// </summary>
        public bool CreateFile(string file)
        {
            return Copy(new MemoryStream(), file, null);
        }

        public bool Rename(string source, string dest)
        {
            lock (mutex)
            {
                // No ChangeDir comes before this call, so relative names resolve against whatever
                // folder the last operation left current.
                ftp.RenameFile(source, dest, true);
                return true;
            }
        }

        public bool CreateDirectory(string dir)
        {
            lock (mutex)
            {
                ftp.ChangeDir("/");
                ftp.MakeDir(dir);
                return true;
            }
        }

        public void WriteFile(string file, byte[] data)
        {
            throw new NotSupportedException();
        }
        public byte[] ReadFile(string file)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Each line is split on spaces into at most nine fields, so the ninth field keeps any
        /// spaces in the name; shorter lines are skipped. A leading 'd' or '-' chooses directories
        /// or files, and a line ending in .cbd is listed either way. For example, "-rw-r--r-- 1 u g
        /// 10 a b c my file.cbd" gives the name "my file.cbd".
        /// </summary>
        private string[] getFiles(string dir, bool directories)
        {
            lock (mutex)
            {
                ftp.ChangeDir(dir);
                string[] files = ftp.GetFileList();
                List<string> list = new List<string>();

                string check = "d";
                if (!directories)
                    check = "-";
                foreach (string file in files)
                {
                    string[] Parts = file.Split(new char[] { ' ' }, 9, StringSplitOptions.RemoveEmptyEntries);
                    if (Parts.Length != 9)
                        continue;
                    string Name = Parts[8];
                    if (file.StartsWith(check))
                        list.Add(Name);
                    else if(file.EndsWith(".cbd"))
                        list.Add(Name);
                }
                return list.ToArray();
            }
        }

        public string[] GetFiles(string dir)
        {
            dir += "/";
            return getFiles(dir, false);
        }

        public string[] GetDirectories(string dir)
        {
            dir += "/";
            return getFiles(dir, true);
        }

        /// <summary>
        /// The parent path is built from every segment but the last. For example, dest "a/b/c.cbz"
        /// gives "/a/b/", and a one-segment dest gives "/".
        /// </summary>
        public bool Copy(Stream source, string dest, FileProgress progress)
        {
            lock (mutex)
            {
                string[] parts = dest.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                string path = "/";
                for (int i = 0; i < parts.Length - 1; i++)
                {
                    path += parts[i];
                    path += "/";
                }
                ftp.ChangeDir(path);
                ftp.Upload(source, dest, false, progress);
                return true;
            }
        }

        /// <summary>
        /// The stream is disposed whether the upload returns or throws.
        /// </summary>
        public bool Copy(string source, string dest, FileProgress progress)
        {
            using (var stream = new FileStream(source, FileMode.Open))
                return Copy(stream, dest, progress);
        }
    }
}
