/*
 * File-system contract for shared code. Try methods return success as a bool, with results in out
 * values or through a stream callback. Writes accept text, bytes or a stream writer. Paths are
 * built with PathCombine and resolved through the FullPath methods, whose onExtern flag defaults
 * to false.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ZendaLia
{
    public interface IFilePortable
    {
        bool TryReadTextFile(string path, out string contents);
        bool TryReadBinaryFile(string path, out byte[] contents);
        bool TryReadBinaryFile(string path, Func<Stream, bool> readMethod);
        void WriteFile(string path, string contents);
        void WriteFile(string path, IEnumerable<byte> contents);
        void WriteFile(string path, Action<Stream> writeMethod);
        bool TryMove(string from, string to, bool deleteExistingTo);
        bool Exists(string path);
        bool FolderExists(string folderPath);
        string PathCombine(string path1, string path2);
        void EnsureFolderExists(string folderPath);
        IEnumerable<string> GetFilesIn(string folderPath);
        void DeleteFile(string path);
        void DeleteFolder(string folderPath, bool recursive);
        void WriteLogFileAppendLine(string line);
        string GetFilesDir(bool onExtern = false);
        string FullPath(string path, bool onExtern = false);
        string FullPathState(string path, bool onExtern = false);
        string FullPathConfig(string path, bool onExtern = false);
        void WriteNotificationAppendLine(string line);

    }
}
