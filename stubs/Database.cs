// Stand-in for the host program's node database (part of its plug-in API; the host is not part
// of this project). It keeps the cache as plain files under a folder "Database" beside the
// running program: one folder a node serial, holding its values in "values" (one file a value,
// named after it, holding its text) and its logs in "logs" (one folder a log id, holding one
// file of bytes a page, named by page number).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TempReport.API.PlugIns
{
    public static class Database
    {
        private static readonly String Root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Database");

        public static UInt32[] GetAllNodes()
        {
            return Names(Root, true).Select(UInt32.Parse).OrderBy(serial => serial).ToArray();
        }

        public static String[] getNodeValueNames(UInt32 serial)
        {
            return Names(ValuesFolder(serial), false);
        }

        public static String getNodeValue(UInt32 serial, String name)
        {
            return File.ReadAllText(Path.Combine(ValuesFolder(serial), name));
        }

        public static String[] _getLogs(UInt32 serial)
        {
            return Names(Path.Combine(Root, serial.ToString(), "logs"), true);
        }

        public static UInt32[] _getLogsPages(UInt32 serial, String logId)
        {
            return Names(LogFolder(serial, logId), false).Select(UInt32.Parse).OrderBy(page => page).ToArray();
        }

        public static Byte[] getPage(UInt32 serial, String logId, UInt32 page)
        {
            return File.ReadAllBytes(Path.Combine(LogFolder(serial, logId), page.ToString()));
        }

        public static void DeleteAll()
        {
            if (Directory.Exists(Root))
            {
                Directory.Delete(Root, true);
            }
        }

        public static void setNodeValues(Dictionary<UInt32, Dictionary<String, object>> nodes)
        {
            foreach (KeyValuePair<UInt32, Dictionary<String, object>> node in nodes)
            {
                Directory.CreateDirectory(ValuesFolder(node.Key));

                foreach (KeyValuePair<String, object> value in node.Value)
                {
                    File.WriteAllText(Path.Combine(ValuesFolder(node.Key), value.Key), Convert.ToString(value.Value));
                }
            }
        }

        internal static String LogFolder(UInt32 serial, String logId)
        {
            return Path.Combine(Root, serial.ToString(), "logs", logId);
        }

        private static String ValuesFolder(UInt32 serial)
        {
            return Path.Combine(Root, serial.ToString(), "values");
        }

        /// <summary>
        /// The names of the subfolders or files of a folder, in ordinal order; none where the folder is absent.
        /// </summary>
        private static String[] Names(String folder, Boolean isFolders)
        {
            if (!Directory.Exists(folder))
            {
                return new String[0];
            }

            String[] paths = isFolders ? Directory.GetDirectories(folder) : Directory.GetFiles(folder);
            return paths.Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal).ToArray();
        }
    }
}
