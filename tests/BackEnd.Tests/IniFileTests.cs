/*
 * Writes entries to an ini file in the temp folder and reads them back through IniFile. It checks
 * overwriting, listing, defaults for missing or empty entries, and values and lists too long for a
 * small first read.
 */
using System;
using System.IO;
using System.Linq;
using CynoZo;
using Xunit;

namespace BackEnd.Tests
{
    public class IniFileTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own fresh file.
        /// </summary>
        private readonly IniFile iniFile = new IniFile(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini"));

        [Fact]
        public void WrittenEntriesReadBackAndAreListed()
        {
            Assert.True(iniFile.WriteEntryValue("Desk1", "SgClientQueue", "1"));
            iniFile.WriteEntryValue("Desk1", "uploadType", "Cases");
            iniFile.WriteEntryValue("Desk2", "SgClientQueue", "1");
            iniFile.WriteEntryValue("desk1", "SGCLIENTQUEUE", "0");

            Assert.Equal("0", iniFile.GetEntryValue("Desk1", "SgClientQueue", "x"));
            Assert.Equal("Cases", iniFile.GetEntryValue("Desk1", "uploadType", "x"));
            Assert.Equal("1", iniFile.GetEntryValue("Desk2", "SgClientQueue", "x"));
            Assert.Equal(new[] { "Desk1", "Desk2" }, iniFile.GetSectionNames());
            Assert.Equal(new[] { "SgClientQueue", "uploadType" }, iniFile.GetEntryNames("Desk1"));
        }

        [Fact]
        public void DefaultComesBackForMissingAndEmptyEntries()
        {
            // An empty value is expected to read back as the default, the same as a missing entry
            // or section.
            iniFile.WriteEntryValue("Desk1", "strGuid", "");

            Assert.Equal("none", iniFile.GetEntryValue("Desk1", "strGuid", "none"));
            Assert.Equal("none", iniFile.GetEntryValue("Desk1", "LastDownloadTime", "none"));
            Assert.Equal("none", iniFile.GetEntryValue("Desk9", "strGuid", "none"));
        }

        [Fact]
        public void ValuesAndListsLongerThanTheFirstBufferComeBackWhole()
        {
            string strLong = new string('x', 300);
            // Sixty section names of ten characters each, and a 300-character value, make the
            // listing and the value long enough to need more than one read.
            string[] sections = Enumerable.Range(0, 60).Select(i => "Section" + i.ToString("000")).ToArray();
            foreach (string section in sections)
                iniFile.WriteEntryValue(section, "strXmlDataSet", strLong);

            Assert.Equal(strLong, iniFile.GetEntryValue("Section059", "strXmlDataSet", ""));
            Assert.Equal(sections, iniFile.GetSectionNames());
        }
    }
}
