#region

using System;
using System.Collections.Generic;

#endregion

namespace Fenbeno.Connectors.Base
{
	/// <summary>
	/// What a connector reads: a table with its columns, or a custom SQL expression, optionally
	/// filtered by one column (incremental reads).
	/// </summary>
	[Serializable]
	public class Query
	{
		public string Schema { get; set; }
		public string Table { get; set; }
		public string SqlExpression { get; set; }
		public List<ColumnSchema> Columns { get; set; } = new List<ColumnSchema>();
		public WhereColumn WhereColumn { get; set; }
	}

	/// <summary>
	/// The filter of an incremental read: the column, the operator and the value of the column's type.
	/// </summary>
	[Serializable]
	public class WhereColumn
	{
		public string ColumnName { get; set; }
		public ComparisonOperator Operator { get; set; }
		public long? ExpectedValueLong { get; set; }
		public decimal? ExpectedValueDecimal { get; set; }
		public string ExpectedValueString { get; set; }
		public DateTime? ExpectedValueTimeStamp { get; set; }
	}
}
