/*
 * Appends each message as a timestamped line to a text file, opening and closing the file on every
 * call so nothing stays buffered.
 */
using System;
using System.IO;

namespace DossieUpdate
{
    class Logger
    {
        private string logFilePath;

        public Logger(string filePath)
        {
            logFilePath = filePath;
        }

        public void Log(string message)
        {
            using (StreamWriter sw = new StreamWriter(logFilePath, true))
            {
                sw.WriteLine(string.Format("{0}: {1}", DateTime.Now, message));
            }
        }
    }
}
