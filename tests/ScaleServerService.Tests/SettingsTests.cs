/*
 * Tests LocalSettings, which keeps sections as nested elements under configuration and keys as add
 * elements with key and value attributes. Reading a missing key writes its default to the file.
 * The start tests run callbacks in fresh AppDomains, each setting FileName first, so
 * LocalSettings' static state begins unloaded each time. The file name goes in through the domain
 * data "file" and the result comes out through "value".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Xunit;

namespace ScaleServerService.Tests
{
    public class SettingsTests
    {
        public SettingsTests()
        {
            TestEnvironment.Init();
        }

        static XmlDocument SettingsFile()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(File.ReadAllText(LocalSettings.FileName));
            return doc;
        }

        [Fact]
        public void MissingKeyInANestedNodeReturnsItsDefaultAndIsWrittenToTheFile()
        {
            // The missing key returns 17, and the same read creates every level of
            // Tests/Nested/Deep in the file with the value "17".
            Assert.Equal(17, LocalSettings.ReadInt("Tests/Nested/Deep", "Missing", 17));

            XmlNode key = SettingsFile().SelectSingleNode("configuration/Tests/Nested/Deep/add[@key='Missing']");
            Assert.NotNull(key);
            Assert.Equal("17", key.Attributes["value"].Value);

            LocalSettings.WriteInt("Tests/Nested/Deep", "Missing", 18);
            Assert.Equal(18, LocalSettings.ReadInt("Tests/Nested/Deep", "Missing", 17));

            // keys beside a sub-section
            Assert.Equal(5, LocalSettings.ReadInt("Tests/Nested", "Beside", 5));
            LocalSettings.WriteInt("Tests/Nested", "Beside", 6);
            Assert.Equal(6, LocalSettings.ReadInt("Tests/Nested", "Beside", 5));
        }

        [Fact]
        public void StringListsAreStoredWithTheChar3Delimiter()
        {
            string[] defaults = new[] { "one", "two" };
            // A missing list returns the very default instance. It is stored joined with the
            // character 3, so { "one", "two" } becomes "one\x3two".
            Assert.Same(defaults, LocalSettings.ReadStrings("Tests/Lists", "Defaults", defaults));
            Assert.Equal("one\x3two", LocalSettings.ReadString("Tests/Lists", "Defaults", string.Empty));

            LocalSettings.WriteStrings("Tests/Lists", "Written", new List<string> { "a", "b c", "d" });
            Assert.Equal(new List<string> { "a", "b c", "d" }, LocalSettings.ReadStrings("Tests/Lists", "Written", new List<string>()));
        }

        [Fact]
        public void AppliedSettingsAreReadAndSaved()
        {
            // This read creates the key with "before". ReadSettings gives the whole file text,
            // which is edited and applied back; both later reads and the file itself must show
            // "after".
            LocalSettings.ReadString("Tests/Applied", "Key", "before");
            string settings = LocalSettings.ReadSettings().Replace("value=\"before\"", "value=\"after\"");

            LocalSettings.ApplySettings(settings);

            Assert.Equal("after", LocalSettings.ReadString("Tests/Applied", "Key", "before"));
            Assert.Contains("value=\"after\"", LocalSettings.ReadSettings());
            Assert.Equal("after", SettingsFile().SelectSingleNode("configuration/Tests/Applied/add[@key='Key']").Attributes["value"].Value);
        }

        [Fact]
        public void SettingsAreAppliedAndReadAtAStartBeforeAnyKey()
        {
            string file = Path.Combine(TestEnvironment.Folder, "applied", "LocalSettings.config");

            // ApplyFirst applies settings in a new start before any key is read and must read
            // "yes" back. A second new start that only calls ReadSettings must load the file that
            // ApplyFirst wrote.
            Assert.Equal("yes", InANewStart(file, ApplyFirst));
            Assert.Contains("value=\"yes\"", InANewStart(file, ReadSettingsFirst));
        }

        static void ApplyFirst()
        {
            LocalSettings.FileName = (string)AppDomain.CurrentDomain.GetData("file");
            LocalSettings.ApplySettings("<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><Tests><add key=\"Applied\" value=\"yes\" /></Tests></configuration>");
            AppDomain.CurrentDomain.SetData("value", LocalSettings.ReadString("Tests", "Applied", "no"));
        }

        static void ReadSettingsFirst()
        {
            LocalSettings.FileName = (string)AppDomain.CurrentDomain.GetData("file");
            AppDomain.CurrentDomain.SetData("value", LocalSettings.ReadSettings());
        }

        [Fact]
        public void NextStartReadsTheFileWhoseNameHoldsBackslashes()
        {
            // as under Mono, where the default name's backslashes are part of the file name
            string file = Path.Combine(TestEnvironment.Folder, "ZENDALIA\\Pay To Weigh\\LocalSettings.config");

            // The first start finds no file, gets the default and writes "written". The second
            // start must read that value, so the name with backslashes resolves to the same file
            // each time.
            Assert.Equal("default", InANewStart(file, ReadAndWriteKey));
            Assert.Equal("written", InANewStart(file, ReadAndWriteKey));
        }

        static string InANewStart(string file, CrossAppDomainDelegate start)
        {
            // The new domain copies this domain's setup, so it can load the same assemblies. The
            // callbacks are static methods because they run inside that domain.
            AppDomain domain = AppDomain.CreateDomain("start", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.SetData("file", file);
                domain.DoCallBack(start);
                return (string)domain.GetData("value");
            }
            finally
            {
                // Unloading the domain drops its LocalSettings state, so the next start has to
                // read the file again.
                AppDomain.Unload(domain);
            }
        }

        static void ReadAndWriteKey()
        {
            LocalSettings.FileName = (string)AppDomain.CurrentDomain.GetData("file");
            AppDomain.CurrentDomain.SetData("value", LocalSettings.ReadString("Tests", "Start", "default"));
            LocalSettings.WriteString("Tests", "Start", "written");
        }
    }
}
