using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Update
{
    /// <summary>
    /// Try to parse the command line arguments
    /// </summary>
    internal class CmdLineArguments {

		/// <summary>
		/// Holds all potential startup parameters provided via the command line.
		/// </summary>
        Dictionary<string, List<string>> Parameters;

        public CmdLineArguments(string[] Args) {
			Parameters = new Dictionary<string, List<string>>();

            // Strips a leading "-", "--" or "/", then splits at the first '=' or ':'.
            // "--port=COM3" gives "", "port", "COM3". The limit of 3 keeps later ':' characters
            // inside the value.
            Regex Spliter = new Regex(@"^-{1,2}|^/|=|:", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            // Removes one leading and one trailing quote.
            Regex Remover = new Regex(@"^['""]?(.*?)['""]?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

            string Current = null;

            string[] Parts;

            foreach (string Arg in Args) {
                Parts = Spliter.Split(Arg, 3);
                // Only a leading "-", "--" or "/" makes a switch, so "C:\fpga.rbf" is a value.
                if (Parts[0].Length > 0) Parts = new string[] { Arg };

                switch (Parts.Length) {
                    // Found a value (for the last parameter) -or- No splitting took place
                    case 1:
                        // Sets value for last parameter (if any)
                        if (Current != null) {
							// Bare words after a switch keep adding to it, so "-f a b" stores a
							// and b. Quotes are stripped only from the first value of a key.
							if (!Parameters.ContainsKey(Current)) {
								Parts[0] = Remover.Replace(Parts[0], "$1");
								Parameters.Add(Current, new List<string>());
							}

                            Parameters[Current].Add(Parts[0]);
                        }
                        // Ignores Values that are not tied to any parameter
                        break;

                    // Found a parameter and nothing else
                    case 2:
                        // The last parameter is still waiting. Since there are no values default it to "true"
                        if (Current != null) {
							// A switch followed directly by another switch gets "true".
							if (!Parameters.ContainsKey(Current)) {
								Parameters.Add(Current, new List<string>());
								Parameters[Current].Add("true");
							}
                        }
                        // Finds parameters with prefix
                        Current = Parts[1];
                        break;

                    // Found a parameter with a value
                    case 3:
                		// The last parameter is still waiting. Since there are no values default it to "true"
						if (Current != null) {
							if (!Parameters.ContainsKey(Current)) {
								Parameters.Add(Current, new List<string>());
								Parameters[Current].Add("true");
							}
						}
						// Finds parameters with prefix
						Current = Parts[1];

						// Values are handled like anything else
						if (!Parameters.ContainsKey(Current)) {
							// Quotes are stripped only when the key is new.
							Parts[2] = Remover.Replace(Parts[2], "$1");	
							Parameters.Add(Current, new List<string>());
						}

						Parameters[Current].Add(Parts[2]);

						// This arg is finished
                		Current = null;
						// Current is cleared, so a bare word after name=value is ignored.
						break;
				}
			}
                // Handles last parameter without value
				if (Current != null) {
					// A switch with no value at the end of the list gets "true".
					if (!Parameters.ContainsKey(Current)) {
						Parameters.Add(Current, new List<string>());
						Parameters[Current].Add("true");
					}
				}
		}

		/// <summary>
		/// Returns null for an unknown switch. Keys are case-sensitive.
		/// </summary>
		public List<string> this[string Param] {
            get {
                if (Parameters.ContainsKey(Param))
                    return Parameters[Param];
                else
                    return null;
            }
		}
	}
}
