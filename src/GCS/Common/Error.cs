/*
 * Error payload used both for server replies and for local failures; a default instance has code
 * -1 and detail "unknown-error".
 */
using Newtonsoft.Json;

namespace GCS.Common
{
    public class Error
    {
        public int code = -1;
        public string message;
        public string detail = "unknown-error";
        public string meta;

        public Error()
        {
        }

        public override string ToString()
        {
            // A null message becomes an empty string before localizing.
            return Localize.Get(message + string.Empty);
        }

        /// <summary>
        /// Local errors share code 100 and detail "local-error".
        /// </summary>
        public static Error CreateLocalError(string message)
        {
            return new Error
            {
                code = 100,
                detail = "local-error",
                message = message
            };
        }

        public static Error CreateUnknownError()
        {
            return CreateLocalError(Localize.Get("Unknown Error"));
        }

        public static Error CreateNotImplementedError()
        {
            return CreateLocalError(Localize.Get("Not Implemented"));
        }
    }
}
