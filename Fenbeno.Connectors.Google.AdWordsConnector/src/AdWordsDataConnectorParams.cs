/*
 * Key names for values in the connector's parameter dictionary; each constant's value is its own
 * name, so CustomerId is the string 'CustomerId'.
 */
namespace Fenbeno.Connectors.Google.AdWordsConnector
{
    internal static class AdWordsDataConnectorParams
    {
        public static readonly string CustomerId = nameof(CustomerId);
        public static readonly string Email = nameof(Email);
        public static readonly string AuthCode = nameof(AuthCode);
        public static readonly string RefreshToken = nameof(RefreshToken);
        public static readonly string ManagedAccounts = nameof(ManagedAccounts);
        public static readonly string StartDate = nameof(StartDate);
        public static readonly string EndDate = nameof(EndDate);
    }
}
