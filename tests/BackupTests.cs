// The tests share the stand-in store and Mono's registry, so they stay in one class, which xunit
// runs one test at a time.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using TempReport.API;
using TempReport.API.PlugIns;
using TempReportCore;
using Xunit;

namespace EVVANEX.Tests
{
    public class BackupTests
    {
        /// <summary>
        /// Settings are read from and written to this key under the current user, so the tests set
        /// it up and inspect it directly.
        /// </summary>
        private const String Key = @"Software\Temperature Technology\RFComm";
        private readonly IBackup backup = new Backup();

        /// <summary>
        /// xunit makes a new instance for each test, so every test starts with an empty store and
        /// no settings key; the false argument keeps the delete from throwing when the key is
        /// absent.
        /// </summary>
        public BackupTests()
        {
            Database.DeleteAll();
            Registry.CurrentUser.DeleteSubKeyTree(Key, false);
        }

        /// <summary>
        /// Adds one value and one page to a node without touching its other files, so calls for the
        /// same serial add up.
        /// </summary>
        private static void Seed(UInt32 serial, String name, String value, String log, UInt32 page, params byte[] data)
        {
            Database.setNodeValues(new Dictionary<UInt32, Dictionary<String, object>> { { serial, new Dictionary<String, object> { { name, value } } } });
            DataLogHistory.RegisterPages(new List<UInt32> { serial }, new List<String> { log }, new List<UInt32> { page }, new List<byte[]> { data });
        }

        /// <summary>
        /// Wraps settings values the way a backup holds them, leaving out the XML declaration, so
        /// restore is shown to read documents without one.
        /// </summary>
        private static String SettingsDocument(String values)
        {
            return "<root><settings><key name=\"RFComm\">" + values + "</key></settings></root>";
        }

        [Fact]
        public void BacksUpCacheEscapedWithUppercaseHexPages()
        {
            // The names hold all five XML special characters to test every escape, and bytes 0x0A
            // and 0xFF must come out as "0AFF", with uppercase digits and a leading zero.
            Seed(5, "a&\"'<>", "v&\"'<>", "L&1", 3, 0x0A, 0xFF);

            String xml = backup.DatabaseToString(false, true);

            Assert.Equal("<?xml version=\"1.0\" encoding=\"UTF-8\"?><root><cache><node serial=\"5\">"
                + "<value name=\"a&amp;&quot;&apos;&lt;&gt;\" value=\"v&amp;&quot;&apos;&lt;&gt;\"/>"
                + "<logs><log id=\"L&amp;1\"><page number=\"3\" data=\"0AFF\"/></log></logs></node></cache></root>", xml);
        }

        [Fact]
        public void BacksUpSettingsKeyWithEveryKindAndSubkey()
        {
            // Without the registry key the settings part is still written, only empty.
            Assert.Equal("<?xml version=\"1.0\" encoding=\"UTF-8\"?><root><settings></settings></root>", backup.DatabaseToString(true, false));

            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Key))
            {
                key.SetValue("S", "a&b", RegistryValueKind.String);
                key.SetValue("E", "%HOME%/x", RegistryValueKind.ExpandString);
                // The kind numbers asserted below are the RegistryValueKind values: String 1,
                // ExpandString 2, Binary 3, DWord 4, MultiString 7, QWord 11.
                key.SetValue("D", -5, RegistryValueKind.DWord);
                key.SetValue("Q", 9000000000L, RegistryValueKind.QWord);
                key.SetValue("B", new byte[] { 0x01, 0xAB }, RegistryValueKind.Binary);
                key.SetValue("M", new[] { "a", "b<c" }, RegistryValueKind.MultiString);
                key.CreateSubKey("sub").SetValue("I", "deep");
            }

            String xml = backup.DatabaseToString(true, false);

            Assert.DoesNotContain("<cache>", xml);
            Assert.StartsWith("<?xml version=\"1.0\" encoding=\"UTF-8\"?><root><settings><key name=\"RFComm\">", xml);
            Assert.Contains("<value name=\"S\" kind=\"1\">a&amp;b</value>", xml);
            Assert.Contains("<value name=\"E\" kind=\"2\">%HOME%/x</value>", xml);
            Assert.Contains("<value name=\"D\" kind=\"4\">-5</value>", xml);
            Assert.Contains("<value name=\"Q\" kind=\"11\">9000000000</value>", xml);
            Assert.Contains("<value name=\"B\" kind=\"3\">01AB</value>", xml);
            Assert.Contains("<value name=\"M\" kind=\"7\"><line>a</line><line>b&lt;c</line></value>", xml);
            // A subkey is nested inside its parent key element, after the parent's values.
            Assert.EndsWith("<key name=\"sub\"><value name=\"I\" kind=\"1\">deep</value></key></key></settings></root>", xml);
        }

        [Fact]
        public void ChecksWhatBackupHoldsWithoutWriting()
        {
            Seed(1, "a", "old", "L", 0, 1);
            Registry.CurrentUser.CreateSubKey(Key).SetValue("Port", "old");
            String before = backup.DatabaseToString(true, true);

            // The page data "ABC" has an odd length, yet check returns without an error, so check
            // does not reject page hex.
            String cacheOnly = "<root><cache><node serial=\"1\"><value name=\"a\" value=\"new\"/><logs><log id=\"L\"><page number=\"0\" data=\"ABC\"/></log></logs></node></cache></root>";
            // Arguments are write, keep old settings, keep old cache, restore settings, restore
            // cache; each document reports only the part it holds.
            Assert.Equal(new KeyValuePair<Boolean, Boolean>(true, false), backup.StringToDatabase(cacheOnly, false, false, false, true, true));
            Assert.Equal(new KeyValuePair<Boolean, Boolean>(false, true), backup.StringToDatabase(SettingsDocument("<value name=\"Port\" kind=\"1\">new</value>"), false, false, false, true, true));

            // An unchanged full backup shows that check wrote nothing to either store.
            Assert.Equal(before, backup.DatabaseToString(true, true));
        }

        [Fact]
        public void RestoresCacheReplacingOrKeepingOld()
        {
            Seed(1, "a", "old", "L", 0, 1);
            Seed(1, "b", "kept", "L", 1, 2);
            // The mixed-case hex "0aFF" decodes to 0x0A and 0xFF, and node 2 has an empty logs
            // element.
            String xml = "<root><cache><node serial=\"1\"><value name=\"a\" value=\"new\"/><logs><log id=\"L\"><page number=\"0\" data=\"0aFF\"/></log></logs></node>"
                + "<node serial=\"2\"><value name=\"c\" value=\"x\"/><logs/></node></cache></root>";

            // Keeping the old cache merges the two: value "b" and page 1 survive beside the
            // restored ones.
            Assert.Equal(new KeyValuePair<Boolean, Boolean>(true, false), backup.StringToDatabase(xml, true, false, true, false, true));
            Assert.Equal(new UInt32[] { 1, 2 }, Database.GetAllNodes());
            Assert.Equal("new", Database.getNodeValue(1, "a"));
            Assert.Equal("kept", Database.getNodeValue(1, "b"));
            Assert.Equal(new byte[] { 0x0A, 0xFF }, Database.getPage(1, "L", 0));
            Assert.Equal(new UInt32[] { 0, 1 }, Database._getLogsPages(1, "L"));

            // Without keep-old-cache the old cache is dropped, leaving node 1 with only value "a"
            // and page 0.
            backup.StringToDatabase(xml, true, false, false, false, true);
            Assert.Equal(new[] { "a" }, Database.getNodeValueNames(1));
            Assert.Equal(new UInt32[] { 0 }, Database._getLogsPages(1, "L"));
            Assert.Equal("x", Database.getNodeValue(2, "c"));
        }

        [Fact]
        public void RestoresSettingsReplacingOrKeepingOldWithKindsAndSubkey()
        {
            Registry.CurrentUser.CreateSubKey(Key).SetValue("Old", "kept");
            String xml = SettingsDocument("<value name=\"S\" kind=\"1\">a&amp;b</value><value name=\"E\" kind=\"2\">%HOME%/x</value>"
                + "<value name=\"D\" kind=\"4\">-5</value><value name=\"Q\" kind=\"11\">9000000000</value><value name=\"B\" kind=\"3\">01ab</value>"
                + "<value name=\"M\" kind=\"7\"><line>a</line><line>b&lt;c</line></value><key name=\"sub\"><value name=\"I\" kind=\"1\">deep</value></key>");

            // Restoring settings with keep-old-settings leaves "Old" in place next to the restored
            // values.
            Assert.Equal(new KeyValuePair<Boolean, Boolean>(false, true), backup.StringToDatabase(xml, true, true, false, true, false));
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Key))
            {
                Assert.Equal("kept", key.GetValue("Old"));
                Assert.Equal(new[] { RegistryValueKind.String, RegistryValueKind.ExpandString, RegistryValueKind.DWord, RegistryValueKind.QWord, RegistryValueKind.Binary, RegistryValueKind.MultiString },
                    new[] { "S", "E", "D", "Q", "B", "M" }.Select(key.GetValueKind).ToArray());
                Assert.Equal("a&b", key.GetValue("S"));
                // Reading without expansion returns the stored text, showing kind 2 was written as
                // ExpandString with "%HOME%" left as it is.
                Assert.Equal("%HOME%/x", key.GetValue("E", null, RegistryValueOptions.DoNotExpandEnvironmentNames));
                Assert.Equal(-5, key.GetValue("D"));
                Assert.Equal(9000000000L, key.GetValue("Q"));
                Assert.Equal(new byte[] { 0x01, 0xAB }, key.GetValue("B"));
                Assert.Equal(new[] { "a", "b<c" }, key.GetValue("M"));
                Assert.Equal("deep", key.OpenSubKey("sub").GetValue("I"));
            }

            // Without keep-old-settings the values that were in the key before the restore are
            // gone.
            backup.StringToDatabase(xml, true, false, false, true, false);
            Assert.Null(Registry.CurrentUser.OpenSubKey(Key).GetValue("Old"));
        }

        [Fact]
        public void OddLengthPageHexThrowsAndLeavesStore()
        {
            Seed(1, "a", "old", "L", 0, 1);
            String xml = "<root><cache><node serial=\"2\"><logs><log id=\"L\"><page number=\"0\" data=\"ABC\"/></log></logs></node></cache></root>";

            // Assert.Throws matches only the exact type Exception, not a subclass.
            Exception error = Assert.Throws<Exception>(() => backup.StringToDatabase(xml, true, false, false, false, true));

            Assert.Equal("The binary key cannot have an odd number of digits", error.Message);
            // Even with keep-old-cache false, node 1 and its value remain and node 2 is never
            // created, so the bad page stops the restore before the store changes.
            Assert.Equal(new UInt32[] { 1 }, Database.GetAllNodes());
            Assert.Equal("old", Database.getNodeValue(1, "a"));
        }
    }
}
