using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TempReport.API;
using System.Xml;
using TempReportCore;
using Database = TempReport.API.PlugIns.Database;

namespace EVVANEX
{
    public class Backup : IBackup
    {
        /// <summary>
        /// Converts the contents of the databse to a xml string and return it.
        /// </summary>
        /// <param name="isBackupSettings">Indecates if the function should export all settings part of the data to the xml string. The settings include ports list, collection nodes, log intervals, etc. But does not include the recorded log data.</param>
        /// <param name="isBackupLogs">Indecates if the function should export the database part of the data to the xml sting.</param>
        public String DatabaseToString(Boolean isBackupSettings, Boolean isBackupLogs)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            sb.Append("<root>");

            #region Backup cache
            // The cache section holds node values and recorded log pages; StringToDatabase reads
            // it back through the paths /root/cache/node/value and /root/cache/node/logs/log/page,
            // so element and attribute names here must stay in step with those queries.
            if (isBackupLogs)
            {
                sb.Append("<cache>");

                foreach (UInt32 serialNum in Database.GetAllNodes())
                {
                    sb.Append("<node serial=\"" + serialNum + "\">");

                    #region Backup properties of nodes

                    foreach (String name in Database.getNodeValueNames(serialNum))
                    {
                        String value = Database.getNodeValue(serialNum, name);
                        sb.Append("<value name=\"" + EncodeXMLValue(name) + "\" value=\"" + EncodeXMLValue(value) + "\"/>");
                    }

                    #endregion

                    #region Backup logs

                    sb.Append("<logs>");

                    foreach (String name in Database._getLogs(serialNum))
                    {
                        sb.Append("<log id=\"" + EncodeXMLValue(name) + "\">");

                        foreach (UInt32 pageIndex in Database._getLogsPages(serialNum, name))
                        {
                            // Each page is written as uppercase hex, two digits per byte, e.g.
                            // bytes 0x0A 0xFF give "0AFF"; StringToByteArray turns this back into
                            // bytes.
                            sb.Append("<page number=\"" + pageIndex + "\" data=\"" + ToHexString(Database.getPage(serialNum, name, pageIndex)) + "\"/>");
                        }

                        sb.Append("</log>");
                    }

                    sb.Append("</logs>");
                    #endregion

                    sb.Append("</node>");
                }

                sb.Append("</cache>");
            }
            #endregion

            #region Export settings
            if (isBackupSettings)
            {
                sb.Append("<settings>");
                // Only this one registry key and its subkeys under HKEY_CURRENT_USER are exported;
                // restore writes back under the same path.
                sb.Append(ExportRegistryKey(@"Software\Temperature Technology\RFComm"));
                sb.Append("</settings>");
            }
            #endregion

            sb.Append("</root>");

            return sb.ToString();
        }

        private static String ToHexString(Byte[] array)
        {
            return ToHexString(array, false);
        }

        /// <summary>
        /// With isWithSpace each byte is followed by a space, e.g. "0A FF "; that form is not
        /// accepted by StringToByteArray, which rejects or misreads the spaces.
        /// </summary>
        private static String ToHexString(Byte[] array, Boolean isWithSpace)
        {
            StringBuilder hex = new StringBuilder(array.Length * 2);

            foreach (byte b in array)
            {
                if (isWithSpace)
                {
                    hex.AppendFormat("{0:X2} ", b);
                }
                else
                {
                    hex.AppendFormat("{0:X2}", b);
                }
            }

            return hex.ToString();
        }

        /// <summary>
        /// Recursively writes a key element holding one value element per registry value and one
        /// nested key element per subkey. The key element is named after the last path segment
        /// only; ProcessKey rebuilds full paths from those names.
        /// </summary>
        private static StringBuilder ExportRegistryKey(String key)
        {
            StringBuilder returnVal = new StringBuilder();

            using (Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(key))
            {
                // OpenSubKey returns null when the key does not exist; there is then nothing to export.
                if (regKey == null)
                {
                    return returnVal;
                }

                returnVal.Append("<key name=\"" + EncodeXMLValue(System.IO.Path.GetFileName(key)) + "\">");

                foreach (String name in regKey.GetValueNames())
                {
                    Microsoft.Win32.RegistryValueKind kind = regKey.GetValueKind(name);
                    StringBuilder data = new StringBuilder();

                    // The numeric kind is stored as an attribute, so restore can pick the matching
                    // parse and SetValue kind.
                    switch (kind)
                    {
                        case Microsoft.Win32.RegistryValueKind.String:
                        case Microsoft.Win32.RegistryValueKind.ExpandString:
                            {
                                data.Append(EncodeXMLValue(regKey.GetValue(name, null, Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames) as String));
                            }
                            break;
                        case Microsoft.Win32.RegistryValueKind.DWord:
                            {
                                // A DWord comes back boxed as int, so this yields its decimal
                                // text; a null here would write an empty string.
                                Nullable<int> val = regKey.GetValue(name) as Nullable<int>;
                                data.Append(val.ToString());
                            }
                            break;
                        case Microsoft.Win32.RegistryValueKind.QWord:
                            {
                                Nullable<long> val = regKey.GetValue(name) as Nullable<long>;
                                data.Append(val.ToString());
                            }
                            break;
                        case Microsoft.Win32.RegistryValueKind.Binary:
                            {
                                Byte[] val = regKey.GetValue(name) as Byte[];
                                data.Append(ToHexString(val));
                            }
                            break;
                        case Microsoft.Win32.RegistryValueKind.MultiString:
                            {
                                String[] val = regKey.GetValue(name) as String[];

                                if (val != null)
                                {
                                    // Each string of a multi-string is its own line element, so
                                    // strings containing separators still round-trip as separate
                                    // entries.
                                    foreach (String line in val)
                                    {
                                        data.Append("<line>");
                                        data.Append(EncodeXMLValue(line));
                                        data.Append("</line>");
                                    }
                                }
                            }
                            break;
                        default:
                            {
                                // Other kinds store only the .NET type name, not the data;
                                // ProcessKey has no case for them and skips them.
                                data.Append(regKey.GetValue(name).GetType().ToString());
                            }
                            break;
                    }

                    returnVal.Append("<value name=\"" + EncodeXMLValue(name) + "\" kind=\"" + (int)kind + "\">");
                    returnVal.Append(data.ToString());
                    returnVal.Append("</value>");
                }

                foreach (String name in regKey.GetSubKeyNames())
                {
                    returnVal.Append(ExportRegistryKey(key + "\\" + name));
                }

                returnVal.Append("</key>");
            }

            return returnVal;
        }

        /// <summary>
        /// Encodes special characters of a xml value. "&" will be remplaced with "&amp;"
        /// </summary>
        /// <param name="inValue">the value to be encoded.</param>
        /// <returns>An encoded string.</returns>
        private static String EncodeXMLValue(String inValue)
        {
            // Null passes through so callers that concatenate it get an empty value rather than an
            // exception here.
            if (inValue == null)
            {
                return null;
            }

            // See XML standard for additional information on special characters defined in XML recommendation.
            inValue = inValue.Replace("&", "&amp;"); // Should be the first one to be converted as it defines the encoding.
            // Quotes and apostrophes are escaped because values are placed inside double-quoted
            // attributes.
            inValue = inValue.Replace("\"", "&quot;");
            inValue = inValue.Replace("'", "&apos;");
            inValue = inValue.Replace("<", "&lt;");
            inValue = inValue.Replace(">", "&gt;");

            return inValue;
        }

        /// <summary>
        /// Converts the xml string and writes the out put to the database.
        /// </summary>
        /// <param name="xmlData">the output of the function "DatabaseToString"</param>
        /// <param name="writeDataToDB">Indecates if the function should write the changes to the databse. 
        /// If not, the function could be used to check which parts of the file need to be restored.</param>
        /// <param name="isKeepOldSettings">Indecates if when restoring the settings part of the file, the function should keep "old" values. Those values are rewridden by the 
        /// backup file values. If this falg is not presented, the old values will be discarded when the new/backup values are restored.</param>
        /// <param name="isKeepOldCache">Indecates if when restoring the logs part of the file, the function should keep "old" values. Those values are rewridden by the 
        /// backup file values. Two backup log files can be merged in this way by setting this argument to "true".</param>
        /// <param name="isRestoreSettings">Indecates if the function should restore the settings part of data.</param>
        /// <param name="isRestoreCache">Indecates if the function should restore the logs part of data. The logs part does not hold any settings. </param>
        /// <returns>Returns a key value pair, indicating if the file contains cache data (the key) and whether it contains settings (the value).</returns>
        public KeyValuePair<Boolean, Boolean> StringToDatabase(String xmlData, Boolean writeDataToDB,
            Boolean isKeepOldSettings, Boolean isKeepOldCache, Boolean isRestoreSettings, Boolean isRestoreCache)
        {
            #region Local variables for holding the return stages and data
            // These flags report whether the document contained cache data and settings data,
            // independent of whether anything is written, so a read-only check can decide what a
            // restore would touch.
            Boolean resultRestoresCache = false;
            Boolean resultRestoresSettings = false;

            // The four lists are parallel: entry i of each describes the same page, which is the
            // shape RegisterPages takes.
            List<UInt32> pageSerialIDs = new List<UInt32>();
            List<String> pageLogsIDs = new List<String>();
            List<UInt32> pageIDs = new List<UInt32>();
            List<byte[]> datas = new List<byte[]>();

            Dictionary<UInt32, Dictionary<String, object>> nodes = new Dictionary<uint, Dictionary<string, object>>();
            #endregion

            #region Read from XML

            XmlDocument doc = new XmlDocument();
            // A null resolver stops the document from loading external entities or DTDs while
            // parsing.
            doc.XmlResolver = null;
            doc.LoadXml(xmlData);

            XmlNodeList pagesNode = doc.SelectNodes("/root/cache/node/logs/log/page");

            #region Read nodes for the cache
            foreach (XmlNode node in pagesNode)
            {
                // A page sits at node/logs/log/page, so three parents up is the node element
                // holding the serial attribute.
                UInt32 nodeSerialNum = UInt32.Parse(node.ParentNode.ParentNode.ParentNode.Attributes["serial"].Value);
                String log = node.ParentNode.Attributes["id"].Value;
                UInt32 index = UInt32.Parse(node.Attributes["number"].Value);
                String data = node.Attributes["data"].Value;

                resultRestoresCache = true;

                if (writeDataToDB)
                {
                    pageSerialIDs.Add(nodeSerialNum);
                    pageLogsIDs.Add(log);
                    pageIDs.Add(index);
                    // Hex is decoded only when writing, so a check-only pass does not fail on
                    // odd-length page data.
                    datas.Add(StringToByteArray(data));
                }
            }
            #endregion

            #region Read values for the cache
            XmlNodeList valuesNode = doc.SelectNodes("/root/cache/node/value");

            foreach (XmlNode node in valuesNode)
            {
                UInt32 nodeSerialNum = UInt32.Parse(node.ParentNode.Attributes["serial"].Value);
                String valueName = node.Attributes["name"].Value;
                String valueValue = node.Attributes["value"].Value;

                resultRestoresCache = true;

                if (writeDataToDB)
                {
                    if (!nodes.ContainsKey(nodeSerialNum))
                    {
                        nodes[nodeSerialNum] = new Dictionary<string, object>();
                    }

                    // A repeated value name for the same serial keeps the last one read.
                    nodes[nodeSerialNum][valueName] = valueValue;
                }
            }

            #endregion

            #region Write cache to database
            if (writeDataToDB)
            {
                if (isRestoreCache)
                {
                    // Without keeping old cache, everything is deleted before the pages and values
                    // are registered, so the database afterwards holds only the backup's contents.
                    if (!isKeepOldCache)
                    {
                        Database.DeleteAll();
                    }

                    if (pageSerialIDs.Count > 0)
                    {
                        DataLogHistory.RegisterPages(pageSerialIDs, pageLogsIDs, pageIDs, datas);
                    }

                    if (nodes.Count > 0)
                    {
                        Database.setNodeValues(nodes);
                    }
                }
            }
            #endregion

            #endregion

            #region Retore setting keys
            if (isRestoreSettings)
            {
                if (writeDataToDB)
                {
                    if (!isKeepOldSettings)
                    {
                        // The false argument means no error is raised if the key does not already
                        // exist.
                        Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Temperature Technology\RFComm", false);
                    }
                }

                XmlNodeList registryKeys = doc.SelectNodes("/root/settings/key");

                foreach (XmlNode key in registryKeys)
                {
                    resultRestoresSettings = true;
                    // Every top-level key element is restored into the same base path, whatever
                    // its name attribute says; only nested keys use their names.
                    ProcessKey(@"Software\Temperature Technology\RFComm", key, writeDataToDB);
                }
            }
            #endregion

            return new KeyValuePair<bool, bool>(resultRestoresCache, resultRestoresSettings);
        }

        /// <summary>
        /// Maps one hex digit to its value: '0'-'9' subtract 48, 'A'-'F' subtract 55, 'a'-'f'
        /// subtract 87, e.g. 'B' (66) gives 11. Other characters are not rejected and produce
        /// meaningless values.
        /// </summary>
        private static int GetHexVal(char hex)
        {
            int val = hex;
            return val - (val < 58 ? 48 : (val < 97 ? 55 : 87));
        }

        private static byte[] StringToByteArray(String hex)
        {
            if (hex == null)
            {
                return null;
            }

            if ((hex.Length % 2) == 1)
                throw new Exception("The binary key cannot have an odd number of digits");

            byte[] arr = new byte[hex.Length >> 1];

            for (int i = 0; i < hex.Length >> 1; ++i)
            {
                // High nibble from the even position, low nibble from the next, e.g. "3F" gives
                // 3*16+15 = 63.
                arr[i] = (byte)((GetHexVal(hex[i << 1]) << 4) + (GetHexVal(hex[(i << 1) + 1])));
            }

            return arr;
        }

        private static void ProcessKey(String path, XmlNode keyNode, Boolean isWriteDataToDB)
        {
            if (isWriteDataToDB)
            {
                // CreateSubKey opens the key or creates it along with any missing parents, so
                // restore works after the tree was deleted.
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(path))
                {
                    foreach (XmlNode node in keyNode.ChildNodes)
                    {
                        if (node.Name == "value")
                        {
                            // The kind is the integer written by ExportRegistryKey.
                            Microsoft.Win32.RegistryValueKind kind = (Microsoft.Win32.RegistryValueKind)int.Parse(node.Attributes["kind"].Value);
                            String name = node.Attributes["name"].Value;
                            Object data = null;

                            switch (kind)
                            {
                                case Microsoft.Win32.RegistryValueKind.Unknown:
                                    {
                                        data = null;
                                    }
                                    break;
                                case Microsoft.Win32.RegistryValueKind.String:
                                    {
                                        data = node.InnerText;
                                    }
                                    break;
                                case Microsoft.Win32.RegistryValueKind.ExpandString:
                                    {
                                        data = node.InnerText;
                                    }
                                    break;
                                case Microsoft.Win32.RegistryValueKind.QWord:
                                    {
                                        data = Int64.Parse(node.InnerText);
                                    }
                                    break;
                                case Microsoft.Win32.RegistryValueKind.DWord:
                                    {
                                        data = int.Parse(node.InnerText);
                                    }
                                    break;
                                case Microsoft.Win32.RegistryValueKind.Binary:
                                    {
                                        data = StringToByteArray(node.InnerText);
                                    }
                                    break;
                                case Microsoft.Win32.RegistryValueKind.MultiString:
                                    {
                                        List<String> Lines = new List<string>();

                                        foreach (XmlNode line in node.ChildNodes)
                                        {
                                            if (line.Name == "line") // Although only element should be of the "line" name, for future addition, check it anyway. 
                                            {
                                                Lines.Add(line.InnerText);
                                            }
                                        }

                                        data = Lines.ToArray();
                                    }
                                    break;
                            }

                            // Unknown or unhandled kinds leave data null, which SetValue would
                            // throw on; such a value is skipped so the rest is still restored.
                            if (data != null)
                            {
                                key.SetValue(name, data, kind);
                            }
                        }
                    }
                }
            }
            
            // Subkeys are visited even when not writing, so the whole tree is traversed for a
            // check-only pass as well.
            foreach (XmlNode node in keyNode.ChildNodes)
            {
                if (node.Name == "key")
                {
                    ProcessKey(path + "\\" + node.Attributes["name"].Value, node, isWriteDataToDB);
                }
            }
        }
    }
}
