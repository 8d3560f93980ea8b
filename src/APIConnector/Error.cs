/*
 * Carries a server error code with English and Persian messages; getDefault builds a generic error
 * for a given code, using "unknown-error" when the code is null or empty.
 */
using System;

namespace APIConnector
{
    [Serializable]
    public class Error
    {
        public string err;
        public string en;
        public string fa;

        public override string ToString()
        {
            // With no error code, the fixed Persian fallback text is returned; otherwise the fa
            // message is returned.
            return String.IsNullOrEmpty(err) ? "خطا در ارتباط با سرور" : fa;
        }

        public static Error getDefault(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                message = "unknown-error";
            }
            return new Error
            {
                err = message,
                en = "Something went wrong, try again",
                fa = "خطایی پیش آمده، دوباره تلاش کنید"
            };
        }
    }
}
