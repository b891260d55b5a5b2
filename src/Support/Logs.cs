/*
 * Appends time-stamped lines to a text file in the Logs folder of the current directory, creating
 * the folder when needed. Until openFile is called, the file is named after the day; after that,
 * after the session start time and reader name for the rest of the process. Every overload ends in
 * the one-line writeLog, which swallows IOException so a failed write does not interrupt the
 * caller.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace EMWCheckKNew2018
{
    /// <summary>
    /// Журнал работы программы (папка Logs рабочего каталога)
    /// </summary>
    public static class Logs
    {
        private static string fileName;

        private static string logFile()
        {
            string dir = Path.Combine(Directory.GetCurrentDirectory(), "Logs");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, fileName ?? DateTime.Now.ToString("yyyyMMdd") + ".txt");
        }

        /// <summary>
        /// Новый файл журнала для сессии с карт-ридером
        /// </summary>
        public static void openFile(string readerName)
        {
            // Characters not allowed in file names become underscores, and the cleaned name is
            // also the one logged.
            foreach (char c in Path.GetInvalidFileNameChars()) readerName = readerName.Replace(c, '_');
            fileName = DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + readerName + ".txt";
            writeLog("Карт-ридер: " + readerName);
        }

        public static void writeLog(string line)
        {
            try
            {
                File.AppendAllText(logFile(), DateTime.Now.ToString("HH:mm:ss.fff") + " " + line + "\r\n");
            }
            catch (IOException) { }
        }

        public static void writeLog(string title, string text)
        {
            writeLog(title + text);
        }

        public static void writeLog(string a, string b, string c)
        {
            writeLog(a + b + c);
        }

        /// <summary>
        /// Тег, которого нет в словаре
        /// </summary>
        public static void writeLog(string tag, string rid, bool unknownTag)
        {
            // The flag only selects this overload; its value is not used.
            writeLog("[Unknown Tag] RID " + rid + ", тег " + tag);
        }

        /// <summary>
        /// Обмен APDU: команда, ответ и разбор команды
        /// </summary>
        public static void writeLog(string op, string command, string sw, string response, TreeNode decoded)
        {
            // The response comes before the status word on the << line, and the decoded command
            // follows, indented.
            string text = op + "\r\n  >> " + command + "\r\n  << " + response + " " + sw;
            if (decoded != null) text += "\r\n" + nodeText(decoded, "  ");
            writeLog(text);
        }

        private static string nodeText(TreeNode node, string pad)
        {
            // Each level adds two spaces of indent.
            string s = pad + node.Text;
            foreach (TreeNode n in node.Nodes) s += "\r\n" + nodeText(n, pad + "  ");
            return s;
        }
    }
}
