/*
 * Writes timestamped messages to the console and to a text file in the user's Documents folder,
 * and can return that file zipped as a byte array. A static list of enabled categories acts as a
 * filter: the category overloads of Log pass a message on only when its category is in the list,
 * while the plain overloads always write. UpdateLogTypes toggles one category and LogAll enables
 * all three, and both then log the resulting set.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Text;

namespace Logging
{
    public class Logger
    {
        private static string logFile = "Geni-system-log.txt";
        private static string folderLocation = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        private static string fullPath = System.IO.Path.Combine(folderLocation, logFile);
        public enum LogLevels { Bluetooth_Debug, Web_Debug, Messaging_Debug };
        private static List<LogLevels> LogTypes = new List<LogLevels>();

        /// <summary>
        /// Toggles the category: it is added if absent and removed if present, so two calls with
        /// the same value restore the earlier state.
        /// </summary>
        public static void UpdateLogTypes(LogLevels logLevel)
        {
            if (LogTypes.Contains(logLevel))
            {
                LogTypes.Remove(logLevel);
            }
            else
            {
                LogTypes.Add(logLevel);
            }
            PrintLogLevels();
        }

        public static void LogAll()
        {
            LogTypes = new List<LogLevels>(){LogLevels.Bluetooth_Debug,
                                             LogLevels.Web_Debug,
                                             LogLevels.Messaging_Debug};
            PrintLogLevels();
        }


        private static void PrintLogLevels()
        {
            // Goes through the unfiltered Log, so the set is recorded even when it is empty.
            Log("Logging Levels: " + String.Join(", ", LogTypes.ToArray()));
        }

        public static void Log(string message)
        {
            try
            {
                if (!System.IO.File.Exists(fullPath))
                {
                    System.IO.File.Create(fullPath).Close();
                }

                // Each line starts with the local time to the millisecond, then a space and the
                // message.
                var toWrite = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message;

                Console.WriteLine(toWrite);

                System.IO.File.AppendAllText(fullPath, toWrite + Environment.NewLine);
            }
            catch (Exception)
            {
                // Any failure to write is reported to the console only, and the caller gets no
                // exception.
                Console.WriteLine("Failed to log " + message);
            }
        }

        public static void Log(Exception ex)
        {
            Log(ex.ToString());
        }

        public static void Log(LogLevels logLevel, Exception ex)
        {
            if (LogTypes.Contains(logLevel))
            {
                Log(ex);
            }
        }

        public static void Log(LogLevels logLevel, string message)
        {
            if (LogTypes.Contains(logLevel))
            {
                Log(message);
            }
        }

        /// <summary>
        /// Returns null when the file cannot be read or zipped, for example before anything has
        /// been logged.
        /// </summary>
        public static byte[] GetLogs()
        {
            var logText = string.Empty;
            byte[] compressedBytes = null;
            try
            {
                logText = System.IO.File.ReadAllText(fullPath);
                using (var outStream = new System.IO.MemoryStream())
                {
                    // The final true keeps outStream open after the archive is disposed. Disposing
                    // the archive writes the zip's central directory, so ToArray must come after
                    // this block.
                    using (var archive = new ZipArchive(outStream, ZipArchiveMode.Create, true))
                    {
                        // The text is encoded as ASCII, so any non-ASCII character becomes '?' in
                        // logs.txt.
                        var entry = archive.CreateEntry("logs.txt", CompressionLevel.Fastest);
                        using (var entryStream = entry.Open())
                        using (var mStream = new System.IO.MemoryStream(Encoding.ASCII.GetBytes(logText)))
                            mStream.CopyTo(entryStream);
                    }

                    compressedBytes = outStream.ToArray();
                }
            }
            catch (Exception)
            {
                Console.WriteLine("Failed to read logs.");
            }

            return compressedBytes;
        }
    }
}
