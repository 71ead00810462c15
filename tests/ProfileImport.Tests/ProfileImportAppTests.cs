/*
 * These tests run ProfileImportApp.Main in-process against a new SQLite file built from the sample
 * script, then check its exit code, its console output and the rows it leaves behind. The
 * constructor makes that one file serve as the admin database, the profile store and the Sitecore
 * core database. Run captures the console for each call, AssertSummary reads the three closing
 * counts from that output, and Sql reads rows back or changes data before a run. Console output
 * and the environment variable are process-wide, so each test sets them again rather than relying
 * on earlier values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;
using Xunit;

namespace ProfileImport.Tests
{
    /// <summary>Runs the program on a temporary copy of the sample site (stubs/MyCommerceSite.sql).</summary>
    public class ProfileImportAppTests
    {
        private const string Ben = "{6f1c0a52-0002-4c1e-9a51-2a1d3b7c0002}";
        private const string Cleo = "{6f1c0a52-0003-4c1e-9a51-2a1d3b7c0003}";
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own database file.
        /// </summary>
        private readonly string db = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
        private readonly string core;
        private const string Site = "/CSSiteName=MyCommerceSite";

        public ProfileImportAppTests()
        {
            core = "/SitecoreConnectStr=Data Source=" + db;
            Sql(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "MyCommerceSite.sql")));
            // Every SiteResources value is pointed at this same file, so any connection string
            // that the program reads from the site's resources opens the test database.
            Sql($"UPDATE SiteResources SET Value = 'Data Source={db}'");
            // The stub's CommerceResourceCollection opens the admin database through this
            // variable.
            Environment.SetEnvironmentVariable("COMMERCE_ADMIN_CONNECTION", "Data Source=" + db);
        }

        [Fact]
        public void UsageWhenARequiredParameterIsMissingOrBlank()
        {
            Assert.Contains("Usage:", Run(0));
            Assert.Contains("Usage:", Run(0, Site, "/SitecoreConnectStr="));
        }

        [Fact]
        public void UnknownSiteFailsBeforeAnyUserIsMade()
        {
            var output = Run(-1, core, "/CSSiteName=NoSuchSite");
            Assert.Contains("Cannot retrieve profile context, verify sitename", output);
            Assert.Contains("Profile Import Failed", output);
            // The sample data already holds one user, so a count of 1 shows that none was added.
            Assert.Equal("1", Sql("SELECT COUNT(*) FROM Users"));
        }

        [Fact]
        public void ArgumentsTakeEveryFormWithNamesInAnyCase()
        {
            // These cover "=" and ":" separators, a value given as the next argument, stripped
            // quotes, and a flag with no value, which reads as "true". Lookups ignore the case of
            // names.
            var arguments = new Arguments(new List<string> { "/a=1", "-B:2", "--c", "3", "/D=\"x y\"", "/E" });
            Assert.Equal(new[] { "1", "2", "3", "x y", "true" },
                new[] { arguments["A"], arguments["b"], arguments["C"], arguments["d"], arguments["e"] });
        }

        [Fact]
        public void ImportMakesAndLinksAUserForEachUnlinkedProfileOnce()
        {
            AssertSummary(Run(0, core, Site), 3, 3, 0);
            // A count of 4 after 3 imports shows that the sample had one profile already linked.
            Assert.Equal("4", Sql("SELECT COUNT(*) FROM UserObject JOIN Users ON Id = \"GeneralInfo.external_id\""));
            // The second run finds nothing, because every profile now has an external_id.
            AssertSummary(Run(0, core, Site), 0, 0, 0);
        }

        [Fact]
        public void OptionsChangeNamesEmailsAndKeyAndBadNumbersLeaveTheDefaults()
        {
            // The zero and negative numbers must not stop the run, which still exits with 0.
            Run(0, core, Site, "/Domain=Shop", "/FieldForUserNameGeneration=GeneralInfo.logon_name", "/EmailAddressFieldName=GeneralInfo.last_name",
                "/ProfileUniqueQueryKey=GeneralInfo.logon_name", "/MaxDegreeOfParallelism=0", "/ErrorThreshold=-2");
            Assert.Equal("Baker", Sql("SELECT Email FROM Users JOIN UserObject ON Id = \"GeneralInfo.external_id\" WHERE UserName = 'Shop\\ben'"));
        }

        [Fact]
        public void OutFileListsTheUsersMadeAndAnExistingOneIsRefusedFirst()
        {
            var outFile = db + ".xml";
            File.WriteAllText(outFile, "kept");
            // An existing out file makes the run exit with -1 before any user is made, and the
            // file is left as it was.
            Run(-1, core, Site, "/OutFile=" + outFile);
            Assert.Equal("1", Sql("SELECT COUNT(*) FROM Users"));
            Assert.Equal("kept", File.ReadAllText(outFile));

            File.Delete(outFile);
            Run(0, core, Site, "/OutFile=" + outFile);
            Assert.Contains($"<UserName>CommerceUsers\\ben@example.com</UserName>\n    <Email>ben@example.com</Email>\n    <ProfileKey>{Ben}</ProfileKey>",
                File.ReadAllText(outFile).Replace("\r", ""));
        }

        [Fact]
        public void ProfileErrorsAreCountedAndNamedAndTheThresholdStopsTheImport()
        {
            // Ben's blank email leaves no user name, so CreateUser throws for him. The added row
            // makes the insert for Cleo fail on the unique UserName.
            Sql("UPDATE UserObject SET \"GeneralInfo.email_address\" = ' ' WHERE \"GeneralInfo.logon_name\" = 'ben';"
                + "INSERT INTO Users VALUES ('taken', 'CommerceUsers\\CLEO@example.com', NULL)");

            // With one worker and a threshold of 1, Ben's failure comes first and no further
            // profile is started: 3 found, 0 imported, 1 error.
            var output = Run(-1, core, Site, "/ErrorThreshold=1", "/MaxDegreeOfParallelism=1");
            AssertSummary(output, 3, 0, 1);
            Assert.Contains(Ben, output);

            output = Run(-1, core, Site);
            // Under the default threshold both faulty profiles are tried and fail, and the
            // remaining one is imported.
            AssertSummary(output, 3, 1, 2);
            Assert.Contains($"Profile {Cleo} was not imported: SQLite Error 19: 'UNIQUE constraint failed: Users.UserName'", output);
        }

        private static string Run(int expectedExit, params string[] args)
        {
            var output = new StringWriter();
            Console.SetOut(output);
            Assert.Equal(expectedExit, ProfileImportApp.Main(args));
            return output.ToString();
        }

        private static void AssertSummary(string output, int found, int imported, int errors)
        {
            // Carriage returns are removed, so the expected text matches on any platform's line
            // endings.
            Assert.Contains($"Number of profiles found:     {found}\nNumber of profiles imported:  {imported}\nNumber of errors encountered: {errors}",
                output.Replace("\r", ""));
        }

        private string Sql(string sql)
        {
            using (var connection = new SqliteConnection("Data Source=" + db))
            {
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = sql;
                // Scripts that return no row give null here, which Convert.ToString turns into an
                // empty string.
                return Convert.ToString(command.ExecuteScalar());
            }
        }
    }
}
