/*
 * Logs text to the Android log under the tag DroidLogger at Info priority, whatever the LogType.
 * It also appends each line to a file through DroidFilePortable when WriteFile is set or the type
 * is ERROR. The Time variants first strip braces from string arguments, then format text with args
 * and prefix the tick count and local date-time. WriteNotificationTime skips the Android log and
 * writes only to the notification file.
 */
using System;
using Android.Util;
using Android.Content;

namespace ZendaLia.Droid
{
    public class DroidLogger: ILoggerPortable
    {
        DroidFilePortable dPortFile;
        public DroidLogger()
        {
            dPortFile = new DroidFilePortable();
        }

        /// <summary>
        /// Off by default, so only ERROR lines reach the log file unless a caller sets it.
        /// </summary>
        public bool WriteFile = false;

        public void WriteLine(string text, LogType logType = LogType.DEBUG)
        {
            Log.WriteLine(LogPriority.Info, "DroidLogger", text);

            if (WriteFile || logType == LogType.ERROR)
                dPortFile.WriteLogFileAppendLine(text);
        }
        public void WriteLineTime(string text, LogType logType = LogType.DEBUG, params object[] args)
        {
            string finalString = text;
            string textWT;

            // Strips every brace from string arguments in place, so a caller that passed its own
            // array sees the change. For example, text "id {0}" with arg "{7}" gives "id 7".
            for (var i = 0; args != null && i < args.Length; i++)
            {
                object element = args[i];
                if (element is string)
                {
                    args[i] = ((string)element).Replace("{", string.Empty).Replace("}", string.Empty);
                }
            }

            // With null or empty args the text is logged as given, braces included. Otherwise a
            // malformed placeholder makes string.Format throw out of this method.
            if (args != null && args.Length > 0)
            {
                finalString = string.Format(text, args);
            }

            // Now is read twice, so the ticks and the readable time can differ slightly.
            textWT = DateTime.Now.Ticks.ToString() + " " + DateTime.Now.ToString() + " " + finalString;
            Log.WriteLine(LogPriority.Info, "DroidLogger", textWT);

            if (WriteFile || logType == LogType.ERROR)
                dPortFile.WriteLogFileAppendLine(textWT);
        }
        public void WriteMessageTime(string text, LogType logType = LogType.DEBUG, params object[] args)
        {
            string finalString = text;
            string textWT;

            // Built before the try so the catch has a line to extend.
            textWT = DateTime.Now.Ticks.ToString() + " " + DateTime.Now.ToString() + " " + finalString;
            try
            {
                // A null args lands in the catch, because Length is read before the null check
                // below.
                for (var i = 0; i < args.Length; i++)
                {
                    object element = args[i];
                    if (element is string)
                    {
                        args[i] = ((string)element).Replace("{", string.Empty).Replace("}", string.Empty);
                    }
                }

                if (args != null && args.Length > 0)
                {

                    finalString = string.Format(text, args);

                    textWT = DateTime.Now.Ticks.ToString() + " " + DateTime.Now.ToString() + " " + finalString;
                }
            }
            catch (System.Exception ex)
            {
                // The unformatted text is kept, and the exception text is appended with no
                // separating space.
                textWT = textWT + "method WriteMessageTime-> " + " in DroidLogger generate exception:" + ex.ToString();
            }


            Log.Info("DroidLogger", textWT);

            if (WriteFile || logType == LogType.ERROR)
                dPortFile.WriteLogFileAppendLine(textWT);


        }
        public void WriteNotificationTime(string text, params object[] args)
        {
            string finalString = text;
            string textWT;

            textWT = DateTime.Now.Ticks.ToString() + " " + DateTime.Now.ToString() + " " + finalString;
            try
            {
                for (var i = 0; i < args.Length; i++)
                {
                    object element = args[i];
                    if (element is string)
                    {
                        args[i] = ((string)element).Replace("{", string.Empty).Replace("}", string.Empty);
                    }
                }

                if (args != null && args.Length > 0)
                {
                    finalString = string.Format(text, args);
                    textWT = DateTime.Now.Ticks.ToString() + " " + DateTime.Now.ToString() + " " + finalString;
                }

            }
            catch (System.Exception ex)
            {
                textWT = textWT + "method WriteNotificationTime-> " + " in DroidLogger generate exception:" + ex.ToString();
            }


            // Goes only to the notification file, whatever WriteFile is.
            dPortFile.WriteNotificationAppendLine(textWT);

        }

    }
}
