// Stand-in for the host program's plug-in API: the interface the host calls a backup plug-in
// through. The host is not part of this project.
using System;
using System.Collections.Generic;

namespace TempReport.API
{
    public interface IBackup
    {
        String DatabaseToString(Boolean isBackupSettings, Boolean isBackupLogs);

        KeyValuePair<Boolean, Boolean> StringToDatabase(String xmlData, Boolean writeDataToDB,
            Boolean isKeepOldSettings, Boolean isKeepOldCache, Boolean isRestoreSettings, Boolean isRestoreCache);
    }
}
