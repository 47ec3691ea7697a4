// Stands in for Splunk.Client.Service: logs on against the users of the data folder and hands out its saved searches.
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;

namespace Splunk.Client
{
    public class Service : IDisposable
    {
        public Service(Uri uri)
        {
            Uri = uri;
            SavedSearches = new SavedSearchCollection(this);
        }

        public Uri Uri { get; }

        public string UserName { get; private set; }

        public SavedSearchCollection SavedSearches { get; }

        public async Task LogOnAsync(string username, string password)
        {
            var user = DataFolder.Index["users"]?.FirstOrDefault(u => (string)u["name"] == username);
            if (user == null || (string)user["password"] != password)
                throw new AuthenticationFailureException($"Login failed for user '{username}' at {Uri}.");
            UserName = username;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>Thrown by LogOnAsync for an unknown user or a wrong password; serializable to cross AppDomains.</summary>
    [Serializable]
    public class AuthenticationFailureException : Exception
    {
        public AuthenticationFailureException(string message) : base(message)
        {
        }

        protected AuthenticationFailureException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
