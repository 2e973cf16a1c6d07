/*
 * Declares four obsolete marker attributes for mapping classes to tables: two carry a table or
 * column name given to the constructor, two carry nothing, and all may be placed on any element.
 */
using System;
using System.Linq;

namespace Norvitro.DataPlatform.Core.DB
{
	[AttributeUsage(AttributeTargets.All)]
	[Obsolete("Not used anymore")]
	public class TableNameAttribute : Attribute
	{
		public readonly string TableName;

		public TableNameAttribute(string tableName)
		{
			TableName = tableName;
		}
	}

	[AttributeUsage(AttributeTargets.All)]
	[Obsolete("Not used anymore")]
	public class TableColumnAttribute : Attribute
	{
		public readonly string TableColumnName;

		public TableColumnAttribute(string tableColumnName)
		{
			TableColumnName = tableColumnName;
		}
	}

	/// <summary>
	/// Carries no data; only its presence on an element matters.
	/// </summary>
	[AttributeUsage(AttributeTargets.All)]
	[Obsolete("Not used anymore")]
	public class KeyAttribute : Attribute
	{
		public KeyAttribute()
		{
		}
	}

	[AttributeUsage(AttributeTargets.All)]
	[Obsolete("Not used anymore")]
	public class IgnoreAttribute : Attribute
	{
		public IgnoreAttribute()
		{
		}
	}

}
