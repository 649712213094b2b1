// Stand-in for the host program's log history (part of its plug-in API; the host is not part of
// this project): it stores pages into the same files that the stand-in Database reads.
using System;
using System.Collections.Generic;
using System.IO;
using TempReport.API.PlugIns;

namespace TempReportCore
{
    public static class DataLogHistory
    {
        /// <summary>
        /// The four lists are parallel: entry i of each is one page, written or overwritten.
        /// </summary>
        public static void RegisterPages(List<UInt32> serials, List<String> logIds, List<UInt32> pages, List<byte[]> datas)
        {
            for (int i = 0; i < serials.Count; i++)
            {
                String folder = Database.LogFolder(serials[i], logIds[i]);
                Directory.CreateDirectory(folder);
                File.WriteAllBytes(Path.Combine(folder, pages[i].ToString()), datas[i]);
            }
        }
    }
}
