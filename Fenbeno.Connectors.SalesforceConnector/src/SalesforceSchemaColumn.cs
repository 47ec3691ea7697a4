/*
 * Upper-case column names that the connector reads from the provider's system tables when listing
 * tables and relations.
 */
namespace Fenbeno.Connectors.SalesforceConnector
{
    internal static class SalesforceSchemaColumn
    {
        public const string TableName = "TABLE_NAME";
        public const string Field = "FIELD";
        public const string RelatedField = "RELATED_FIELD";
    }
}
