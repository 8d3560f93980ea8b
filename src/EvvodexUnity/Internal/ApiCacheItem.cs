/*
 * Holds one cached API call: the endpoint and request body it was made with, the response text,
 * and when the entry expires. The constructor leaves Response unset.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using EvvodexUnity.Models;
using UnityEngine;
using UnityEngine.Networking;

namespace EvvodexUnity.Internal
{
    /// <summary>
    /// An item in api cache
    /// </summary>
    public class ApiCacheItem
    {
        public string EndPoint;
        public object Body;
        public string Response;
        public DateTime Expiry;

        public ApiCacheItem(string endPoint, object body, DateTime expiry)
        {
            this.EndPoint = endPoint;
            this.Body = body;
            this.Expiry = expiry;
        }
    }
}
