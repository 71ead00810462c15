// Stand-in for the Commerce Server runtime (CommerceServer.Core.Runtime), a host product that can't be had here.
// Only the members that ProfileImport calls. The admin database is a SQLite database whose connection string
// the environment variable COMMERCE_ADMIN_CONNECTION gives, in place of the registry entry the real runtime reads.
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace CommerceServer.Core.Runtime.Configuration
{
    /// <summary>
    /// The resources of one site, read from the SiteResources (Site, Resource, Property, Value) table of the admin database.
    /// </summary>
    public class CommerceResourceCollection
    {
        private readonly Dictionary<string, CommerceResource> resources = new Dictionary<string, CommerceResource>();

        public CommerceResourceCollection(string siteName)
        {
            using (var connection = new SqliteConnection(Environment.GetEnvironmentVariable("COMMERCE_ADMIN_CONNECTION")))
            {
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = "SELECT Resource, Property, Value FROM SiteResources WHERE Site = $site";
                command.Parameters.AddWithValue("$site", siteName);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        if (!resources.TryGetValue(reader.GetString(0), out var resource))
                        {
                            resources[reader.GetString(0)] = resource = new CommerceResource();
                        }
                        resource.Properties[reader.GetString(1)] = reader.GetValue(2);
                    }
                }
            }
        }

        /// <summary>The site's resource of that name, or null where it has none.</summary>
        public CommerceResource this[string resourceName]
        {
            get { return resources.TryGetValue(resourceName, out var resource) ? resource : null; }
        }
    }

    public class CommerceResource
    {
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get { return Properties.TryGetValue(propertyName, out var value) ? value : null; }
        }
    }
}

namespace CommerceServer.Core.Runtime.Diagnostics
{
    public enum DebugMode
    {
        Debug
    }

    /// <summary>Writes the messages that it is given to the console.</summary>
    public class ConsoleDebugContext
    {
        public ConsoleDebugContext(DebugMode mode)
        {
        }

        public void Trace(string message)
        {
            Console.WriteLine(message);
        }
    }
}

namespace CommerceServer.Core.Runtime.Profiles
{
    using CommerceServer.Core.Runtime.Diagnostics;

    /// <summary>Keeps what the profile import needs: the profile store's connection string and the debug context.</summary>
    public class ProfileContext
    {
        public ProfileContext(string profileServiceConnectionString, string providerConnectionString,
            string bizDataStoreConnectionString, ConsoleDebugContext debugContext)
        {
            ProfileServiceConnectionString = profileServiceConnectionString;
            DebugContext = debugContext;
        }

        public string ProfileServiceConnectionString { get; }

        public ConsoleDebugContext DebugContext { get; }
    }
}
