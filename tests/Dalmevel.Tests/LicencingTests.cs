/*
 * Tests the licence accessors. A server licence file is written to a temp file and read through
 * Initialize and then GetLicenceData. The file-reading error paths are checked for their error
 * codes, and a licence built in memory is handed back as the same object.
 */
using System;
using System.IO;
using Dalmevel.DataModel.Constants;
using Dalmevel.DataModel.Data;
using Dalmevel.Exceptions;
using Dalmevel.Exceptions.ExceptionTypes;
using Dalmevel.Licencing;
using Xunit;

namespace Dalmevel.Tests
{
    public class LicencingTests
    {
        /// <summary>
        /// Writes the content to a new temp file and returns its path. The file is not removed
        /// afterwards.
        /// </summary>
        private static string WriteLicence(string content)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, content);
            return path;
        }

        [Fact]
        public void ServerLicenceFileIsReadWhole()
        {
            var start = new DateTime(2024, 1, 1);
            // The registration start is stored as ticks, and expiry is expected 30 days after it.
            // An empty registrationCode leaves the licence unregistered and invalid.
            var accessor = new ServerLicenseDataAccessor(WriteLicence(
                $"<licence><starter>DAL-1</starter><registrationStart>{start.Ticks}</registrationStart><registrationCode></registrationCode>" +
                "<users><user>corp\\alice </user><user>Bob</user></users><user>ignored</user></licence>"));

            // Initialize is the call that reads the file, as the error test below shows, so it
            // comes before GetLicenceData.
            accessor.Initialize();
            LicenceData licence = accessor.GetLicenceData();

            Assert.Equal("DAL-1", licence.LicenceNumber);
            Assert.Equal(start.AddDays(30), licence.ExpiryDate);
            Assert.False(licence.IsRegistered);
            Assert.False(licence.IsLicenceValid);
            // Only user elements inside users count. Each has its domain prefix dropped, is
            // trimmed and is upper-cased.
            Assert.Equal(new[] { "ALICE", "BOB" }, licence.Users);
        }

        [Fact]
        public void ServerLicenceFileErrorsCarryTheirCodes()
        {
            // A missing file is not detected by the constructor, only by Initialize.
            var missing = Assert.Throws<DataStoreNotFoundException>(() => new ServerLicenseDataAccessor("/no/such/licence.xml").Initialize());
            Assert.Equal(ErrorCodes.Generate(4, 3, 2, 3), missing.ErrorCode);

            // A folder whose name holds braces must not upset the log line.
            string braced = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "lic{x}")).FullName, "bad.xml");
            File.WriteAllText(braced, "<licence><users/></licence>");
            // A file without a starter element fails with its own code, even when the folder name
            // holds braces.
            var noStarter = Assert.Throws<DataAccessException>(() => new ServerLicenseDataAccessor(braced).Initialize());
            Assert.Equal(ErrorCodes.Generate(4, 19, 3, 3), noStarter.ErrorCode);

            // An empty path is already refused by the constructor.
            Assert.Throws<ArgumentException>(() => new ServerLicenseDataAccessor(""));
        }

        [Fact]
        public void RefusedLicenceKeepsItsUserList()
        {
            // Expired yesterday and unregistered, so the licence is invalid, but its user list
            // must survive.
            var licence = new LicenceData("DAL-2", DateTime.Now.AddDays(-1), false);
            licence.Users.Add("CAROL");

            // An accessor built from a LicenceData returns that very instance.
            Assert.Same(licence, new LicenceDataAccessor(licence).GetLicenceData());
            Assert.False(licence.IsLicenceValid);
            Assert.Equal(new[] { "CAROL" }, licence.Users);
            // Built from a plain string, the accessor's licence starts with no users.
            Assert.Empty(new LicenceDataAccessor("ABC").GetLicenceData().Users);
        }
    }
}
