/*
 * Holds a server error key with English and Persian texts and converts to and from the shared
 * Error type, always with code 400.
 */
using System;
using System.Net;
using GCS.Common;
using Newtonsoft.Json;
using UnityEngine;

namespace BacktoryAPIConnector
{
    [Serializable]
    public class BacktoryError
    {
        public string err;
        public string en;
        public string fa;

        /// <summary>
        /// Uses the fa text when the current language is Persian and the en text otherwise; a null
        /// key becomes an empty detail.
        /// </summary>
        public Error ConvertToGCSError()
        {
            var gcse = new Error
            {
                code = (int)HttpStatusCode.BadRequest,
                detail = err ?? string.Empty,
                message = (Localize.CurrentLanguage == Localize.Language.Persian) ? fa : en
            };
            return gcse;
        }

        /// <summary>
        /// Copies the one message into both language fields, so converting back keeps neither the
        /// original code nor separate translations.
        /// </summary>
        public static BacktoryError fromGCSError(Error error)
        {
            var bte = new BacktoryError
            {
                en = error.message,
                fa = error.message,
                err = error.detail
            };
            return bte;
        }

        /// <summary>
        /// Returns a fixed text when there is no key and the fa text otherwise, whatever the
        /// current language.
        /// </summary>
        public override string ToString()
        {
            return string.IsNullOrEmpty(err) ? "خطا در ارتباط با سرور" : fa;
        }

        /// <summary>
        /// A null or empty key becomes "unknown-error"; both texts are generic.
        /// </summary>
        public static BacktoryError getDefault(string err)
        {
            if (string.IsNullOrEmpty(err))
                err = "unknown-error";
            var bte = new BacktoryError
            {
                err = err,
                en = "Something went wrong, try again",
                fa = "خطایی پیش آمده، دوباره تلاش کنید"
            };
            return bte;
        }
    }
}
