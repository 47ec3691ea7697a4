#region

using System;
using System.Collections.Generic;
using System.Data;

#endregion

namespace Fenbeno.Connectors.Base
{
	[Serializable]
	public class TableSchema
	{
		public string Catalog { get; set; }
		public string SchemaName { get; set; }
		public string TableName { get; set; }
		public string TableType { get; set; }
		public List<ColumnSchema> Columns { get; set; } = new List<ColumnSchema>();

		/// <summary>
		/// Null unless the connector was asked for relations.
		/// </summary>
		public List<TableRelation> Relations { get; set; }
	}

	[Serializable]
	public class ColumnSchema
	{
		public string ColumnName { get; set; }
		public int ColumnOrder { get; set; }
		public SqlDbType DbType { get; set; }
		public int Size { get; set; }
		public int Precision { get; set; }
		public int Scale { get; set; }
	}

	/// <summary>
	/// A parent-child link between two tables; the column lists pair up by index.
	/// </summary>
	[Serializable]
	public class TableRelation
	{
		public string ParentTable { get; set; }
		public string ChildTable { get; set; }
		public List<string> ParentColumns { get; set; }
		public List<string> ChildColumns { get; set; }
	}
}
