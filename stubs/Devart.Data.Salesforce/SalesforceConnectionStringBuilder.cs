// Stands in for Devart.Data.Salesforce's connection string builder: the settings the stand-in service reads.
using System;
using System.Data.Common;

namespace Devart.Data.Salesforce
{
    public class SalesforceConnectionStringBuilder : DbConnectionStringBuilder
    {
        public string Host { get => Get("Host"); set => this["Host"] = value; }
        public string UserId { get => Get("User Id"); set => this["User Id"] = value; }
        public string Password { get => Get("Password"); set => this["Password"] = value; }
        public string SecurityToken { get => Get("Security Token"); set => this["Security Token"] = value; }

        /// <summary>
        /// Kept in the string only: the stand-in has no paging, timeout or hidden system objects.
        /// </summary>
        public bool SystemObjects { get => Convert.ToBoolean(Get("System Objects")); set => this["System Objects"] = value; }
        public int BatchSize { get => Convert.ToInt32(Get("Batch Size")); set => this["Batch Size"] = value; }
        public int ConnectionTimeout { get => Convert.ToInt32(Get("Connection Timeout")); set => this["Connection Timeout"] = value; }

        private string Get(string key) => TryGetValue(key, out var value) ? Convert.ToString(value) : null;
    }
}
