/*
 * Implements IFilePortable with System.IO over plain paths; only FullPath adds the app's internal
 * or external files folder. Readers and TryMove turn every failure into false, while writers first
 * create the parent folder and let exceptions through. The two log appenders serialise their
 * writes through one static lock and swallow errors. FullPathState and FullPathConfig resolve to
 * the same folder as FullPath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZendaLia.Droid
{
    /// <summary>
    /// Files of the app in its private files folder. It must not log through DroidLogger, which
    /// creates one of these for every instance.
    /// </summary>
    public class DroidFilePortable : IFilePortable
    {
        const string LogFileName = "ZendaLia.log";
        const string NotificationLogFileName = "ZendaLiaNotifications.log";
        static readonly object appendLock = new object();

        public bool TryReadTextFile(string path, out string contents)
        {
            // contents is null whenever false is returned, including for a missing file.
            contents = null;
            try
            {
                if (!File.Exists(path))
                    return false;
                contents = File.ReadAllText(path);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool TryReadBinaryFile(string path, out byte[] contents)
        {
            contents = null;
            try
            {
                if (!File.Exists(path))
                    return false;
                contents = File.ReadAllBytes(path);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The callback's own result is returned; an exception from opening the file or from the
        /// callback also yields false.
        /// </summary>
        public bool TryReadBinaryFile(string path, Func<Stream, bool> readMethod)
        {
            try
            {
                if (!File.Exists(path))
                    return false;
                using (var stream = File.OpenRead(path))
                    return readMethod(stream);
            }
            catch
            {
                return false;
            }
        }

        public void WriteFile(string path, string contents)
        {
            EnsureParent(path);
            File.WriteAllText(path, contents);
        }

        public void WriteFile(string path, IEnumerable<byte> contents)
        {
            EnsureParent(path);
            // A byte array is written as is; any other sequence is copied into an array first.
            File.WriteAllBytes(path, contents as byte[] ?? contents.ToArray());
        }

        public void WriteFile(string path, Action<Stream> writeMethod)
        {
            EnsureParent(path);
            // File.Create truncates an existing file, so the callback always writes a whole new
            // content.
            using (var stream = File.Create(path))
                writeMethod(stream);
        }

        public bool TryMove(string from, string to, bool deleteExistingTo)
        {
            try
            {
                // With deleteExistingTo false, an existing target makes the move return false
                // without touching either file; with true, the target is deleted first.
                if (File.Exists(to))
                {
                    if (!deleteExistingTo)
                        return false;
                    File.Delete(to);
                }
                File.Move(from, to);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool Exists(string path) => File.Exists(path);

        public bool FolderExists(string folderPath) => Directory.Exists(folderPath);

        public string PathCombine(string path1, string path2) => Path.Combine(path1, path2);

        public void EnsureFolderExists(string folderPath) => Directory.CreateDirectory(folderPath);

        /// <summary>
        /// A missing folder yields an empty sequence rather than an exception.
        /// </summary>
        public IEnumerable<string> GetFilesIn(string folderPath) => Directory.Exists(folderPath) ? Directory.GetFiles(folderPath) : new string[0];

        public void DeleteFile(string path) => File.Delete(path);

        public void DeleteFolder(string folderPath, bool recursive) => Directory.Delete(folderPath, recursive);

        public string GetFilesDir(bool onExtern = false)
        {
            var context = Android.App.Application.Context;
            return onExtern ? context.GetExternalFilesDir(null).AbsolutePath : context.FilesDir.AbsolutePath;
        }

        /// <summary>
        /// For example, FullPath("ZendaLia.log") gives the files folder plus /ZendaLia.log. A
        /// rooted argument replaces the folder, because Path.Combine keeps a rooted second path.
        /// </summary>
        public string FullPath(string path, bool onExtern = false) => Path.Combine(GetFilesDir(onExtern), path);

        public string FullPathState(string path, bool onExtern = false) => FullPath(path, onExtern);

        public string FullPathConfig(string path, bool onExtern = false) => FullPath(path, onExtern);

        public void WriteLogFileAppendLine(string line) => AppendLine(LogFileName, line);

        public void WriteNotificationAppendLine(string line) => AppendLine(NotificationLogFileName, line);

        // Called from catch blocks on any thread, so it never throws.
        void AppendLine(string fileName, string line)
        {
            try
            {
                string path = FullPath(fileName);
                // The lock is static, so lines appended by different instances or threads of this
                // process are never interleaved.
                lock (appendLock)
                {
                    EnsureParent(path);
                    File.AppendAllText(path, line + System.Environment.NewLine);
                }
            }
            catch
            {
            }
        }

        static void EnsureParent(string path)
        {
            string dir = Path.GetDirectoryName(path);
            // A bare file name has no directory part, so nothing is created for it.
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
        }
    }
}
