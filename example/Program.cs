// Does the host program's part: creates the Backup plug-in and calls it through IBackup.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TempReport.API;

namespace EVVANEX
{
    public static class Program
    {
        private const String Usage = "usage: Example backup FILE [settings] [logs] | check FILE | restore FILE [settings] [cache] [keep-old-settings] [keep-old-cache]";

        public static int Main(String[] args)
        {
            // Everything after the command and FILE is an option word; for "restore b.xml cache
            // keep-old-cache" this gives ["cache", "keep-old-cache"].
            String[] words = args.Skip(2).ToArray();
            Dictionary<String, String[]> allowed = new Dictionary<String, String[]>
            {
                { "backup", new[] { "settings", "logs" } },
                { "check", new String[0] },
                { "restore", new[] { "settings", "cache", "keep-old-settings", "keep-old-cache" } },
            };

            // Fails on fewer than two arguments, an unknown command, or any option the command
            // does not allow, so "check b.xml settings" prints the usage; a repeated option still
            // passes.
            if (args.Length < 2 || !allowed.ContainsKey(args[0]) || words.Except(allowed[args[0]]).Any())
            {
                Console.Error.WriteLine(Usage);
                return 1;
            }

            IBackup backup = new Backup();

            try
            {
                if (args[0] == "backup")
                {
                    // Naming neither part backs up both: "backup b.xml logs" gives settings false
                    // and logs true, while "backup b.xml" gives both true.
                    Boolean both = !words.Contains("settings") && !words.Contains("logs");
                    File.WriteAllText(args[1], backup.DatabaseToString(both || words.Contains("settings"), both || words.Contains("logs")));
                    return 0;
                }

                // Check and restore make the same call, and only restore asks for writing, so
                // check just reports which parts the file holds.
                Boolean write = args[0] == "restore";
                Boolean all = !words.Contains("settings") && !words.Contains("cache");
                KeyValuePair<Boolean, Boolean> holds = backup.StringToDatabase(File.ReadAllText(args[1]), write,
                    words.Contains("keep-old-settings"), words.Contains("keep-old-cache"), all || words.Contains("settings"), all || words.Contains("cache"));
                // The pair's Key tells whether the file holds cache and its Value whether it holds
                // settings.
                Console.WriteLine("cache: " + (holds.Key ? "yes" : "no") + ", settings: " + (holds.Value ? "yes" : "no"));
                return 0;
            }
            catch (Exception e)
            {
                // Any failure, from file access or from the plug-in, ends with its message and
                // exit code 1.
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
