using System;
using System.Collections.Generic;
using System.Reflection;

namespace Nautilus
{
    /// <summary>
    /// error response class
    /// </summary>
    public class NautilusComError_t
    {
        /// <summary>the error identifier/code</summary>
        public int errorCode;
        /// <summary>time when the error has occured</summary>
        public System.DateTime datetime;
        /// <summary>extra information string</summary>
        public string extraInfo;
        /// <summary>true: error on Nautilus BPM module, false: error in mobile app</summary>
        public bool deviceSide;

        /// <summary>dictionary BPM module error number and error string</summary>
        private static Dictionary<int, string> errorStrings;
        /// <summary>
        /// Filled once from the embedded "ids.h" list and then pruned to entries whose names start
        /// with "ERR_".
        /// </summary>
        private static Dictionary<string, int> errorCodes;

        /// <summary>
        /// static constructor
        /// </summary>
        static NautilusComError_t()
        {
            // read error codes
            errorCodes = ResourceLoader.GetEmbeddedResourceList(typeof(NautilusCom_t).GetTypeInfo().Assembly, "ids.h");
            // calculate reverse dictionary
            errorStrings = new Dictionary<int, string>();
            // The keys are copied into a new list first because removing from a dictionary while
            // enumerating it directly throws.
            foreach (string key in new List<string>(errorCodes.Keys))
            {
                // Substring(0, 4) throws for any key shorter than four characters, so every name
                // in the resource must have at least four characters.
                if (key.Substring(0, 4) != "ERR_")
                {
                    errorCodes.Remove(key);
                }
                else
                {
                    // If two names share one number, the later name in key order wins in the
                    // reverse lookup.
                    errorStrings[errorCodes[key]] = key;
                }
            }
        }

        /// <summary>
        /// lookup error code
        /// </summary>
        /// <param name="errorText">text version of the error code</param>
        /// <returns></returns>
        public static int lookupErrorCode(string errorText)
        {
            // Returns -1 for names that are unknown or were dropped for lacking the "ERR_" prefix.
            if (!errorCodes.ContainsKey(errorText))
            {
                return -1;
            }
            return errorCodes[errorText];
        }

        /// <summary>
        /// lookup error string for the error number
        /// </summary>
        /// <returns>error string</returns>
        public string getErrorText()
        {
            // Codes without a matching "ERR_" name yield a fixed placeholder text instead of
            // throwing.
            if (!errorStrings.ContainsKey(errorCode))
            {
                return "ERROR: error type unknown.";
            }
            return errorStrings[errorCode];
        }

        public override string ToString()
        {
            string deviceOrApp;

            if (deviceSide)
            {
                deviceOrApp = "error logged by BPM Module";
            }
            else
            {
                deviceOrApp = "error logged by Xamarin App";
            }

            return "\ntime: " + datetime.ToString() +
                "\ndevice side: " + deviceOrApp +
                "\nerror code: " + errorCode.ToString() +
                "\nerror text: " + getErrorText() +
                "\nextra info: " + extraInfo;
        }
    }
}
