/*
 * Maps file extensions to MIME type strings from a fixed table. It accepts a bare extension, one
 * with a leading dot, or a whole file name.
 */
using System.Collections.Generic;

namespace ZendaLia.Droid
{
    public static class MimeTypes
    {
        /// <summary>
        /// Keys are lowercase only, which is why GetMimeType lowercases its input before the
        /// lookup.
        /// </summary>
        static readonly Dictionary<string, string> types = new Dictionary<string, string>
        {
            { "pdf", "application/pdf" }, { "txt", "text/plain" }, { "csv", "text/csv" }, { "htm", "text/html" },
            { "html", "text/html" }, { "xml", "text/xml" }, { "json", "application/json" }, { "zip", "application/zip" },
            { "jpg", "image/jpeg" }, { "jpeg", "image/jpeg" }, { "png", "image/png" }, { "gif", "image/gif" },
            { "bmp", "image/bmp" }, { "rtf", "application/rtf" }, { "doc", "application/msword" },
            { "docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document" },
            { "xls", "application/vnd.ms-excel" },
            { "xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" },
            { "odt", "application/vnd.oasis.opendocument.text" }, { "ods", "application/vnd.oasis.opendocument.spreadsheet" },
        };

        /// <summary>
        /// The MIME type of an extension ("pdf", ".pdf" or a file name); null when unknown.
        /// </summary>
        public static string GetMimeType(string extension)
        {
            if (string.IsNullOrEmpty(extension))
                return null;
            // Everything after the last dot is kept. With no dot, LastIndexOf gives -1, so the
            // whole string is used. "Report.PDF" becomes "pdf" and maps to application/pdf, while
            // "file." leaves an empty key and returns null.
            string ext = extension.Substring(extension.LastIndexOf('.') + 1).ToLowerInvariant();
            return types.TryGetValue(ext, out string mime) ? mime : null;
        }
    }
}
