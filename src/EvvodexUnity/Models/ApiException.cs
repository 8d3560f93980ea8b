using System;

namespace EvvodexUnity.Models
{
    /// <summary>
    /// An error answered by the server (status code, detail and message) or made on the client
    /// </summary>
    public class ApiException : Exception
    {
        public int code;
        public string detail;

        public static ApiException UnknownError => CreateLocalError("Unknown Error");

        public ApiException(int code, string detail, string message) : base(message)
        {
            this.code = code;
            this.detail = detail;
        }

        public ApiException(string detail, string message) : this(-1, detail, message)
        {
        }

        public static ApiException CreateLocalError(string message)
        {
            return new ApiException(100, "local-error", message);
        }

        public override string ToString()
        {
            return Message;
        }
    }
}
