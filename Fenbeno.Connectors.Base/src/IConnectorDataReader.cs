/*
 * Declares the disposable contract of a connector reader in two groups: opening a query and then
 * reading rows as object arrays, and opening a metadata session that returns connector details,
 * database names, table schemas and preview data, plus Close.
 */
#region

using System;
using System.Collections.Generic;
using System.Data;

#endregion

namespace Fenbeno.Connectors.Base
{
	public interface IConnectorDataReader : IDisposable
	{
		void OpenQuery(ConnectionParameters cp, Query query);
		bool Read();
		object[] GetValues();

		void OpenMetadata(ConnectionParameters cp);

		// Metadata functions:
		Dictionary<string, string> GetConnectorDetails();

		List<string> GetDatabaseNames();

		IDataReader GetPreviewData(Query query, int rowCount);

		List<TableSchema> GetAllTablesSchema(string schemaName);

		TableSchema GetTableSchema(string schemaName, string tableName, string sql, bool fetchRelations);

		void Close();
	}
}
