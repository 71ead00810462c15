/*
 * Runs from the command line and links existing Commerce Server profiles to new Sitecore users.
 * Main parses the switches through Arguments, checks that the two required ones are present, and
 * otherwise prints usage and exits with 0. It then runs ProcessProfilesAndCreateUsers. That method
 * copies the optional switches onto a ProfileImport object, fetches the non-linked profiles,
 * creates users for them, and can write the result as XML. The ProfileContext is built lazily from
 * the site's "Biz Data Service" resource and then reused by the import. The exit code is 0 only
 * when the usage text is shown or every profile found produced a user, and -1 in every other case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using CommerceServer.Core.Runtime.Configuration;
using CommerceServer.Core.Runtime.Diagnostics;
using CommerceServer.Core.Runtime.Profiles;

namespace ProfileImport
{
    /// <summary>
    /// profile import console driver
    /// </summary>
    public class ProfileImportApp
    {
        /// <summary>
        /// Holds the parsed switches. Arguments stores them in a StringDictionary, so lookups
        /// ignore case and an absent switch reads as null. A switch given twice keeps its first
        /// value, and a switch with no value reads as "true".
        /// </summary>
        private readonly Arguments _commandValues;

        /// <summary>
        /// Stays null until the ProfileContext getter first builds it, and is then reused for every
        /// later access.
        /// </summary>
        private ProfileContext _profileContext;

        public ProfileImportApp(List<string> args)
        {
            _commandValues = new Arguments(args);
        }

        public ProfileContext ProfileContext
        {
            get
            {
                // The context is built only on first access. If it cannot be built, the getter
                // throws instead of returning null, so callers always receive a usable context or
                // an exception.
                if (_profileContext == null)
                {
                    _profileContext = InitProfileContext();
                    if (_profileContext == null)
                    {
                        // The second argument is the site name value that was passed in, not a
                        // fixed parameter name.
                        throw new ArgumentException("Cannot retrieve profile context, verify sitename", _commandValues["CSSiteName"]);
                    }
                }
                return _profileContext;
            }
        }

        public static int Main(string[] args)
        {
            // Starts as failure. It becomes 0 only after a complete import, so any exception
            // caught below leaves the exit code at -1.
            int retVal = -1;
            try
            {
                var app = new ProfileImportApp(new List<string>(args));

                // Shows usage when either required switch is missing, blank, or given as a bare
                // flag whose value then reads as "true". The usage path still returns 0.
                if (!app.VerifyArgs())
                {
                    Console.WriteLine("\nUsage:\tProfileImport <params>");
                    Console.WriteLine("Used to import existing Commerce Server profiles into Sitecore and create users within Sitecore for those profiles.");
                    Console.WriteLine("\nRequired Params\n");
                    Console.WriteLine("\t/SitecoreConnectStr=<string> - Connection string to the sitecore Core DB to create users in.");
                    Console.WriteLine("\t/CSSiteName=<string> - Commerce Server Site Name to query for profiles.");
                    Console.WriteLine("\nOptional Params\n");
                    Console.WriteLine("\t/OutFile=<string> - filename to output the created user info to.");
                    Console.WriteLine("\t/ErrorThreshold=<int> - How many errors to allow before ending - defaults to {0}", 10);
                    Console.WriteLine("\t/Domain=<string> - Domain to create the sitecore users in - defaults to \"{0}\"", "CommerceUsers");
                    Console.WriteLine("\t/FieldForUserNameGeneration=<string> - CS Profile field to use for Sitecore username generation - defaults to \"{0}\"", "GeneralInfo.email_address");
                    Console.WriteLine("\t/EmailAddressFieldName=<string> - CS Profile field to use for username email - defaults to \"{0}\"", "GeneralInfo.email_address");
                    Console.WriteLine("\t/ProfileUniqueQueryKey=<string> - CS Profile field to use as a unique key for querying - defaults to \"{0}\"", "GeneralInfo.user_id");
                    Console.WriteLine("\t/MaxDegreeOfParallelism=<int> - Sets the maximum number of concurrent tasks enabled by profile import - defaults to {0}", 4);
                    Console.WriteLine("\n\nExample:\n");
                    Console.WriteLine("\n\n\tProfileImport /SitecoreConnectStr=\"Server=.;Trusted_Connection=Yes;Database=DB_Sitecore_Core\" /CSSiteName=\"MyCommerceSite\" /OutFile=\"C:\\userinfo.xml\"");
                    return 0;
                }

                // Exceptions rethrown from the import land in the catch below, which prints them
                // and returns -1.
                bool success = app.ProcessProfilesAndCreateUsers();
                if (success)
                {
                    retVal = 0;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("{0}\n\nProfile Import Failed", e.ToString());
            }
            return retVal;
        }

        protected bool VerifyArgs()
        {
            // Only these two switches are checked here. Optional switches are validated later, one
            // by one, in SetupImportProperties.
            return !string.IsNullOrWhiteSpace(_commandValues["SitecoreConnectStr"]) && !string.IsNullOrWhiteSpace(_commandValues["CSSiteName"]);
        }

        protected ProfileContext InitProfileContext()
        {
            ProfileContext profileContext = null;
            // The CSSiteName switch selects which Commerce Server site configuration the resources
            // are read from.
            var resources = new CommerceResourceCollection(_commandValues["CSSiteName"]);

            var resource = resources["Biz Data Service"];
            // A missing resource leaves profileContext null, which makes the ProfileContext getter
            // throw.
            if (resource != null)
            {
                string profilesConnectionString = resource["s_ProfileServiceConnectionString"].ToString();
                string commerceConnectionString = resource["s_CommerceProviderConnectionString"].ToString();
                string bizDataConnectionString = resource["s_BizDataStoreConnectionString"].ToString();

                // All three connection strings must be non-blank. If any one is empty, no context
                // is created.
                if (!string.IsNullOrWhiteSpace(profilesConnectionString) && !string.IsNullOrWhiteSpace(commerceConnectionString) && !string.IsNullOrWhiteSpace(bizDataConnectionString))
                {
                    // Diagnostics from the context are written to the console in debug mode.
                    profileContext = new ProfileContext(profilesConnectionString, commerceConnectionString,
                        bizDataConnectionString,
                        new ConsoleDebugContext(DebugMode.Debug));
                }
            }
            return profileContext;
        }

        protected bool ProcessProfilesAndCreateUsers()
        {
            var success = false;
            int totalProfiles = 0;
            int usersCreated = 0;
            int errorCount = 0;
            // Reading the property here triggers the lazy build, so a bad site name surfaces as
            // the getter's ArgumentException at this point.
            if (ProfileContext != null)
            {
                try
                {
                    var import = new Sitecore.Commerce.Connect.CommerceServer.Profiles.Utilities.ProfileImport();
                    SetupImportProperties(import);

                    var outfile = _commandValues["OutFile"];
                    // Probes the output path before the import starts, so an unwritable path fails
                    // early. With FileMode.CreateNew, an existing file at that path throws at this
                    // step.
                    VerifyFileWrite(outfile);
                    var nonLinkedProfileInfos = import.GetNonLinkedProfilesInfo();
                    totalProfiles = nonLinkedProfileInfos.Count;
                    // Only profiles not yet linked to a Sitecore user are passed in, so profiles
                    // linked by an earlier run are not counted again.
                    var sitecoreUserInfos = import.CreateUsers(nonLinkedProfileInfos, true, null);

                    usersCreated = sitecoreUserInfos.Count;
                    errorCount = import.ErrorCount;
                    if (!string.IsNullOrWhiteSpace(outfile))
                    {
                        var xmlSerializer = new XmlSerializer(sitecoreUserInfos.GetType());
                        // FileMode.Create truncates the probe file written by VerifyFileWrite and
                        // replaces it with the serialized user list.
                        using (FileStream fileStream = new FileStream(outfile, FileMode.Create))
                        {
                            xmlSerializer.Serialize(fileStream, sitecoreUserInfos);
                        }
                    }

                    // Compares counts, not contents. For example, 50 profiles found and 48 users
                    // created gives false. An empty result, 0 and 0, counts as success.
                    if (nonLinkedProfileInfos.Count == sitecoreUserInfos.Count)
                    {
                        // success only if all profiles make it through
                        success = true;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Exception occured\n{0}", ex.ToString());
                    // The rethrow keeps Main's exit code at -1, while the finally block below
                    // still prints the summary.
                    throw;
                }
                finally
                {
                    // Runs on success and on failure alike. The counters keep whatever values they
                    // reached, so an early exception reports zeros.
                    Console.WriteLine("\nProfile Import Summary");
                    Console.WriteLine("----------------------");
                    Console.WriteLine("Number of profiles found:     {0}", totalProfiles);
                    Console.WriteLine("Number of profiles imported:  {0}", usersCreated);
                    Console.WriteLine("Number of errors encountered: {0}", errorCount);
                }
            }
            return success;
        }

        protected void SetupImportProperties(Sitecore.Commerce.Connect.CommerceServer.Profiles.Utilities.ProfileImport import)
        {
            // A value that is non-numeric, zero, or negative is ignored silently, and the import
            // object keeps its own setting.
            if (!string.IsNullOrWhiteSpace(_commandValues["ErrorThreshold"]))
            {
                int errorThreshold = 0;
                if (int.TryParse(_commandValues["ErrorThreshold"], out errorThreshold) && errorThreshold > 0)
                {
                    import.ErrorThreshold = errorThreshold;
                }
            }
            // Same rule as ErrorThreshold: only a positive integer replaces the import object's
            // own value.
            if (!string.IsNullOrWhiteSpace(_commandValues["MaxDegreeOfParallelism"]))
            {
                int maxParallelism = 0;
                if (int.TryParse(_commandValues["MaxDegreeOfParallelism"], out maxParallelism) && maxParallelism > 0)
                {
                    import.MaxDegreeOfParallelism = maxParallelism;
                }
            }
            // Blank string switches are skipped here, so the import object's own defaults stay in
            // effect.
            if (!string.IsNullOrWhiteSpace(_commandValues["Domain"]))
            {
                import.DomainForSitecoreUsers = _commandValues["Domain"];
            }
            if (!string.IsNullOrWhiteSpace(_commandValues["FieldForUserNameGeneration"]))
            {
                import.FieldForUserNameGeneration = _commandValues["FieldForUserNameGeneration"];
            }
            if (!string.IsNullOrWhiteSpace(_commandValues["EmailAddressFieldName"]))
            {
                import.EmailAddressFieldName = _commandValues["EmailAddressFieldName"];
            }
            if (!string.IsNullOrWhiteSpace(_commandValues["ProfileUniqueQueryKey"]))
            {
                import.UniqueKeyForQueryInUserObjectTable = _commandValues["ProfileUniqueQueryKey"];
            }

            import.SitecoreCoreConnectionString = _commandValues["SitecoreConnectStr"];
            import.ProfileContext = ProfileContext;
        }

        /// <summary>
        /// Writes a throwaway line only to prove the file can be created. A null or blank path
        /// means no output file was requested, so the method does nothing.
        /// </summary>
        private static void VerifyFileWrite(string outfile)
        {
            if (!string.IsNullOrWhiteSpace(outfile))
            {
                using (FileStream stream = new FileStream(outfile, FileMode.CreateNew))
                {
                    using (TextWriter writer = new StreamWriter(stream))
                    {
                        writer.WriteLine("Test file write");
                    }
                }
            }
        }
    }
}
