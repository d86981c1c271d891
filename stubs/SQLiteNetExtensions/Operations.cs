// Stand-in for SQLiteNetExtensions.Extensions: one-to-many / many-to-one relations written, read
// and deleted through sqlite-net. The foreign key sits on the "many" side and names the parent
// type; the parent's list and the child's reference to it are filled in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using SQLite;
using SQLiteNetExtensions.Attributes;

namespace SQLiteNetExtensions.Extensions
{
    public static class Operations
    {
        public static void InsertWithChildren(this SQLiteConnection conn, object element, bool recursive = false)
        {
            var type = element.GetType();
            foreach (var reference in Relations<ManyToOneAttribute>(type))
            {
                // Parents are never inserted here, even with recursive and a cascading reference,
                // whereas SQLiteNetExtensions inserts them first; the parent's key is read as it
                // stands, so an unsaved parent with an int auto-increment key writes 0.
                var parent = reference.GetValue(element);
                if (parent != null)
                {
                    ForeignKey(type, reference.PropertyType).SetValue(element, PrimaryKey(conn, parent));
                }
            }
            conn.Insert(element);
            foreach (var list in Relations<OneToManyAttribute>(type))
            {
                var childType = list.PropertyType.GetGenericArguments()[0];
                var foreignKey = ForeignKey(childType, type);
                var inverse = Inverse(childType, type);
                foreach (var child in (IEnumerable)list.GetValue(element) ?? Array.Empty<object>())
                {
                    foreignKey.SetValue(child, PrimaryKey(conn, element));
                    inverse?.SetValue(child, element);
                    if (recursive && Cascades(list, CascadeOperation.CascadeInsert))
                    {
                        conn.InsertWithChildren(child, true);
                    }
                    else
                    {
                        conn.Update(child);
                    }
                }
            }
        }

        public static void InsertAllWithChildren(this SQLiteConnection conn, IEnumerable elements, bool recursive = false)
        {
            foreach (var element in elements)
            {
                conn.InsertWithChildren(element, recursive);
            }
        }

        public static List<T> GetAllWithChildren<T>(this SQLiteConnection conn, Expression<Func<T, bool>> filter = null, bool recursive = false) where T : new()
        {
            var elements = (filter == null ? conn.Table<T>() : conn.Table<T>().Where(filter)).ToList();
            foreach (var element in elements)
            {
                GetChildren(conn, element, recursive);
            }
            return elements;
        }

        // Deletes by primary key; with recursive, the loaded children of cascading lists go too.
        public static void DeleteAll(this SQLiteConnection conn, IEnumerable objects, bool recursive = false)
        {
            foreach (var element in objects)
            {
                if (recursive)
                {
                    foreach (var list in Relations<OneToManyAttribute>(element.GetType()).Where(p => Cascades(p, CascadeOperation.CascadeDelete)))
                    {
                        conn.DeleteAll((IEnumerable)list.GetValue(element) ?? Array.Empty<object>(), true);
                    }
                }
                conn.Delete(element);
            }
        }

        private static void GetChildren(SQLiteConnection conn, object element, bool recursive)
        {
            var type = element.GetType();
            foreach (var reference in Relations<ManyToOneAttribute>(type).Where(p => p.GetValue(element) == null))
            {
                var key = ForeignKey(type, reference.PropertyType).GetValue(element);
                reference.SetValue(element, conn.Find(key, conn.GetMapping(reference.PropertyType)));
            }
            foreach (var list in Relations<OneToManyAttribute>(type))
            {
                var childType = list.PropertyType.GetGenericArguments()[0];
                var mapping = conn.GetMapping(childType);
                var column = mapping.FindColumnWithPropertyName(ForeignKey(childType, type).Name).Name;
                var inverse = Inverse(childType, type);
                var children = (IList)Activator.CreateInstance(list.PropertyType);
                foreach (var child in conn.Query(mapping, $"select * from \"{mapping.TableName}\" where \"{column}\" = ?", PrimaryKey(conn, element)))
                {
                    inverse?.SetValue(child, element);
                    if (recursive && Cascades(list, CascadeOperation.CascadeRead))
                    {
                        GetChildren(conn, child, true);
                    }
                    children.Add(child);
                }
                list.SetValue(element, children);
            }
        }

        private static IEnumerable<PropertyInfo> Relations<TAttribute>(Type type) where TAttribute : RelationshipAttribute
        {
            return type.GetProperties().Where(p => p.IsDefined(typeof(TAttribute), true));
        }

        private static bool Cascades(PropertyInfo relation, CascadeOperation operation)
        {
            return relation.GetCustomAttribute<RelationshipAttribute>(true).CascadeOperations.HasFlag(operation);
        }

        private static PropertyInfo ForeignKey(Type owner, Type target)
        {
            // Only the ForeignKey attribute's type decides here: the first property that names the
            // target is used, and First throws when none does. SQLiteNetExtensions can also be
            // given the key's property name on the relationship attribute.
            return owner.GetProperties().First(p => p.GetCustomAttribute<ForeignKeyAttribute>(true)?.ForeignType == target);
        }

        private static PropertyInfo Inverse(Type child, Type parent)
        {
            return Relations<ManyToOneAttribute>(child).FirstOrDefault(p => p.PropertyType == parent);
        }

        private static object PrimaryKey(SQLiteConnection conn, object element)
        {
            return conn.GetMapping(element.GetType()).PK.GetValue(element);
        }
    }
}
