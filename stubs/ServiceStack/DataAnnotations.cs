// Stand-in for ServiceStack.DataAnnotations (not served on NuGet here): the model attributes that
// the OrmLite stand-in reads.
using System;

namespace ServiceStack.DataAnnotations
{
    /// <summary>The table name of a class, or the column name of a property.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field)]
    public class AliasAttribute : Attribute
    {
        public AliasAttribute(string name) { Name = name; }
        public string Name { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class PrimaryKeyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Property)]
    public class AutoIncrementAttribute : Attribute { }

    /// <summary>The property is not a column.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class IgnoreAttribute : Attribute { }

    /// <summary>A related row or rows, loaded separately: not a column.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ReferenceAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Property)]
    public class StringLengthAttribute : Attribute
    {
        public StringLengthAttribute(int maximumLength) { MaximumLength = maximumLength; }
        public int MaximumLength { get; set; }
    }

    /// <summary>The column's SQL type as written.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class CustomFieldAttribute : Attribute
    {
        public CustomFieldAttribute(string sql) { Sql = sql; }
        public string Sql { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class IndexAttribute : Attribute
    {
        public bool Unique { get; set; }
    }

    /// <summary>SQL run right after the table is created, e.g. to seed its rows.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class PostCreateTableAttribute : Attribute
    {
        public PostCreateTableAttribute(string sql) { Sql = sql; }
        public string Sql { get; set; }
    }
}
