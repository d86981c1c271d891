// Stand-in for SQLiteNetExtensions.Attributes. Relationship properties derive from sqlite-net's
// IgnoreAttribute so CreateTable leaves them out; a foreign key is an indexed column.
using System;
using SQLite;

namespace SQLiteNetExtensions.Attributes
{
    [Flags]
    public enum CascadeOperation
    {
        None = 0,
        CascadeRead = 1,
        CascadeInsert = 2,
        CascadeDelete = 4,
        All = CascadeRead | CascadeInsert | CascadeDelete,
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ForeignKeyAttribute : IndexedAttribute
    {
        public ForeignKeyAttribute(Type foreignType)
        {
            ForeignType = foreignType;
        }

        public Type ForeignType { get; }
    }

    public abstract class RelationshipAttribute : IgnoreAttribute
    {
        public CascadeOperation CascadeOperations { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class OneToManyAttribute : RelationshipAttribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ManyToOneAttribute : RelationshipAttribute
    {
    }
}
