// Stand-in for the profile import utility of Sitecore's Commerce Connect module, which can't be had here.
// Only the members that ProfileImport calls. Profiles are read from the UserObject table of the profile store,
// users are made in the Users (Id, UserName, Email) table of the Sitecore core database; both are SQLite databases.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CommerceServer.Core.Runtime.Profiles;
using Microsoft.Data.Sqlite;

namespace Sitecore.Commerce.Connect.CommerceServer.Profiles.Utilities
{
    /// <summary>A profile that no Sitecore user is linked to yet.</summary>
    public class ProfileInfo
    {
        public string ProfileKey { get; set; }
        public string UserName { get; set; }
        public string Email { get; set; }
    }

    /// <summary>A Sitecore user made for a profile.</summary>
    public class SitecoreUserInfo
    {
        public string UserName { get; set; }
        public string Email { get; set; }
        public string ProfileKey { get; set; }
    }

    public class ProfileImport
    {
        private const string LinkField = "GeneralInfo.external_id";
        private int errorCount;

        public int ErrorThreshold { get; set; } = 10;
        public int MaxDegreeOfParallelism { get; set; } = 4;
        public string DomainForSitecoreUsers { get; set; } = "CommerceUsers";
        public string FieldForUserNameGeneration { get; set; } = "GeneralInfo.email_address";
        public string EmailAddressFieldName { get; set; } = "GeneralInfo.email_address";
        public string UniqueKeyForQueryInUserObjectTable { get; set; } = "GeneralInfo.user_id";
        public string SitecoreCoreConnectionString { get; set; }
        public ProfileContext ProfileContext { get; set; }
        public int ErrorCount => errorCount;

        public List<ProfileInfo> GetNonLinkedProfilesInfo()
        {
            var profiles = new List<ProfileInfo>();
            using (var connection = Open(ProfileContext.ProfileServiceConnectionString))
            {
                var command = connection.CreateCommand();
                command.CommandText = $"SELECT {Quote(UniqueKeyForQueryInUserObjectTable)}, {Quote(FieldForUserNameGeneration)}, {Quote(EmailAddressFieldName)}"
                    + $" FROM UserObject WHERE IFNULL({Quote(LinkField)}, '') = '' ORDER BY rowid";
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        profiles.Add(new ProfileInfo { ProfileKey = Text(reader, 0), UserName = Text(reader, 1), Email = Text(reader, 2) });
                    }
                }
            }
            return profiles;
        }

        /// <summary>
        /// Makes a user for each profile, at most MaxDegreeOfParallelism at a time, and links the profile to it where linkProfiles is set.
        /// A profile that fails is counted and reported; once ErrorCount reaches ErrorThreshold no further profile is started.
        /// </summary>
        public List<SitecoreUserInfo> CreateUsers(List<ProfileInfo> profiles, bool linkProfiles, Action<SitecoreUserInfo> userCreated)
        {
            var users = new List<SitecoreUserInfo>();
            var options = new ParallelOptions { MaxDegreeOfParallelism = MaxDegreeOfParallelism };
            Parallel.ForEach(profiles, options, (profile, state) =>
            {
                if (ErrorCount >= ErrorThreshold)
                {
                    state.Stop();
                    return;
                }
                try
                {
                    var user = CreateUser(profile, linkProfiles);
                    lock (users)
                    {
                        users.Add(user);
                    }
                    userCreated?.Invoke(user);
                }
                catch (Exception ex)
                {
                    Interlocked.Increment(ref errorCount);
                    ProfileContext.DebugContext.Trace($"Profile {profile.ProfileKey} was not imported: {ex.Message}");
                }
            });
            return users;
        }

        private SitecoreUserInfo CreateUser(ProfileInfo profile, bool linkProfile)
        {
            if (string.IsNullOrWhiteSpace(profile.UserName))
            {
                throw new InvalidOperationException($"its {FieldForUserNameGeneration} is blank");
            }
            var user = new SitecoreUserInfo { UserName = DomainForSitecoreUsers + "\\" + profile.UserName, Email = profile.Email, ProfileKey = profile.ProfileKey };
            var id = Guid.NewGuid().ToString("B");
            Execute(SitecoreCoreConnectionString, "INSERT INTO Users (Id, UserName, Email) VALUES ($p0, $p1, $p2)", id, user.UserName, user.Email);
            if (linkProfile)
            {
                Execute(ProfileContext.ProfileServiceConnectionString,
                    $"UPDATE UserObject SET {Quote(LinkField)} = $p0 WHERE {Quote(UniqueKeyForQueryInUserObjectTable)} = $p1", id, profile.ProfileKey);
            }
            return user;
        }

        private static SqliteConnection Open(string connectionString)
        {
            var connection = new SqliteConnection(connectionString);
            connection.Open();
            return connection;
        }

        private static void Execute(string connectionString, string sql, params object[] values)
        {
            using (var connection = Open(connectionString))
            {
                var command = connection.CreateCommand();
                command.CommandText = sql;
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("$p" + i, values[i] ?? DBNull.Value);
                }
                command.ExecuteNonQuery();
            }
        }

        private static string Quote(string column) => "\"" + column.Replace("\"", "\"\"") + "\"";

        private static string Text(SqliteDataReader reader, int i) => reader.IsDBNull(i) ? null : Convert.ToString(reader.GetValue(i));
    }
}
