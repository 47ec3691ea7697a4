// Stands in for Devart.Data.Salesforce's exception: raised by the stand-in service's sign-in.
using System.Data.Common;

namespace Devart.Data.Salesforce
{
    public class SalesforceException : DbException
    {
        public SalesforceException(string message) : base(message)
        {
        }
    }
}
