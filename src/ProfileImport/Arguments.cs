using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ProfileImport
{
    /// <summary>
    /// Arguments class
    /// Parses out arguments from passed in parameters
    /// </summary>
    public class Arguments
    {
        #region Properties
        /// <summary>
        /// StringDictionary stores keys in lower case, so "/cssitename" and "/CSSiteName" both set
        /// the same entry that this["CSSiteName"] reads.
        /// </summary>
        private readonly StringDictionary parameters;

        /// <summary>
        /// Gives null for a parameter that was never passed, which is why callers test values with
        /// IsNullOrWhiteSpace.
        /// </summary>
        public string this[string parameter]
        {
            get
            {
                return parameters[parameter];
            }
        }
        #endregion

        #region Constructors
        public Arguments(List<string> args)
        {
            parameters = new StringDictionary();

            // At most 3 pieces, so only the leading marker and the first separator split. For
            // example, "/OutFile=C:\x.xml" gives "", "OutFile" and "C:\x.xml", and the colon stays
            // in the value. "/Debug" gives 2 pieces, and a bare "value" gives 1.
            var parserRegex = new Regex("^-{1,2}|^/|=|:", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            // Removes one optional quote from each end, and the two quotes need not match.
            var removeQuotesRegex = new Regex("^['\"]?(.*?)['\"]?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

            // Holds a parameter that is still waiting for a space-separated value in the next
            // argument.
            string currentParameter = null;
            foreach (string arg in args)
            {
                var split = parserRegex.Split(arg, 3);
                switch (split.Length)
                {
                    // Found a value (for the last parameter found (space separator))
                    case 1:
                        if (currentParameter != null)
                        {
                            // The first occurrence wins, and a repeated parameter is silently
                            // ignored.
                            if (!parameters.ContainsKey(currentParameter))
                            {
                                split[0] = removeQuotesRegex.Replace(split[0], "$1");
                                parameters.Add(currentParameter, split[0]);
                            }
                            currentParameter = null;
                        }
                        break;

                    // Found a parameter (for the first, and possibly only, parameter found (no space separator))
                    case 2:
                        // The pending parameter got no value before the next parameter, so it is
                        // recorded as a flag with "true".
                        if (currentParameter != null)
                        {
                            if (!parameters.ContainsKey(currentParameter))
                                parameters.Add(currentParameter, "true");
                        }
                        currentParameter = split[1];
                        break;

                    // Found a parameter and value (for the second, and possibly subsequent, value found (space separator))
                    case 3:
                        if (currentParameter != null)
                        {
                            if (!parameters.ContainsKey(currentParameter))
                                parameters.Add(currentParameter, "true");
                        }
                        currentParameter = split[1];
                        if (!parameters.ContainsKey(currentParameter))
                        {
                            split[2] = removeQuotesRegex.Replace(split[2], "$1");
                            parameters.Add(currentParameter, split[2]);
                        }
                        // The value came inline, so nothing is left pending.
                        currentParameter = null;
                        break;
                }
            }

            // In case a parameter is left over from running through the command line params array
            if (currentParameter != null)
            {
                if (!parameters.ContainsKey(currentParameter))
                    parameters.Add(currentParameter, "true");
            }
        }
        #endregion
    }
}
