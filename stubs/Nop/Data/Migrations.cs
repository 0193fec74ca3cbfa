// Stand-in for nopCommerce (the host): migration attribute, table/column name compatibility and the
// "create a table for an entity" helper, built on standard FluentMigrator expressions.
using System.Globalization;
using System.Reflection;
using FluentMigrator;
using FluentMigrator.Builders.Create;
using FluentMigrator.Builders.Create.Table;
using Nop.Core;
using Nop.Data.Mapping;

namespace Nop.Data.Migrations
{
    public enum MigrationProcessType
    {
        NoMatter,
        Installation,
        Update,
        NoDependencies
    }

    /// <summary>A migration whose version is its date ("yyyy/MM/dd HH:mm:ss:fffffff") as a yyyyMMddHHmmss number</summary>
    public class NopMigrationAttribute : MigrationAttribute
    {
        private static readonly string[] _formats = ["yyyy/MM/dd HH:mm:ss:fffffff", "yyyy/MM/dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss"];

        /// <summary>
        /// The processType argument is dropped in this stub, while nopCommerce keeps it on the
        /// attribute as the migration's target process, so nothing here tells installation
        /// migrations from update ones.
        /// </summary>
        public NopMigrationAttribute(string dateTime, string description, MigrationProcessType processType = MigrationProcessType.NoMatter)
            : base(GetVersion(dateTime), description)
        {
        }

        private static long GetVersion(string dateTime)
        {
            var date = DateTime.ParseExact(dateTime.Trim(), _formats, CultureInfo.InvariantCulture, DateTimeStyles.None);
            return long.Parse(date.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }
    }
}

namespace Nop.Data.Mapping
{
    /// <summary>Table and column names that differ from the entity and property names</summary>
    public interface INameCompatibility
    {
        Dictionary<Type, string> TableNames { get; }
        Dictionary<(Type, string), string> ColumnName { get; }
    }
}

namespace Nop.Data.Extensions
{
    public static class FluentMigratorExtensions
    {
        private static IEnumerable<INameCompatibility> GetNameCompatibilities(Type entityType)
        {
            var assemblies = new[] { entityType.Assembly }
                .Concat(AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && a != entityType.Assembly));

            foreach (var assembly in assemblies)
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException exception)
                {
                    types = exception.Types.Where(t => t != null).ToArray();
                }

                foreach (var type in types.Where(t => t.IsClass && !t.IsAbstract && typeof(INameCompatibility).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null))
                    yield return (INameCompatibility)Activator.CreateInstance(type);
            }
        }

        /// <summary>Creates the table of an entity: Id (identity primary key) and a column per public settable property</summary>
        public static ICreateTableWithColumnSyntax TableFor<TEntity>(this ICreateExpressionRoot create) where TEntity : BaseEntity
        {
            // Columns come only from reflection over the properties; nopCommerce also applies the
            // entity's builder, so lengths, foreign keys and other column settings that builder
            // declares are missing from this table.
            var entityType = typeof(TEntity);
            var compatibilities = GetNameCompatibilities(entityType).ToList();
            var tableName = compatibilities.Select(c => c.TableNames.GetValueOrDefault(entityType)).FirstOrDefault(n => !string.IsNullOrEmpty(n)) ?? entityType.Name;

            var table = create.Table(tableName);
            table.WithColumn(nameof(BaseEntity.Id)).AsInt32().NotNullable().PrimaryKey().Identity();

            foreach (var property in entityType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.Name == nameof(BaseEntity.Id) || property.SetMethod?.IsPublic != true || property.GetIndexParameters().Length > 0)
                    continue;

                var underlying = Nullable.GetUnderlyingType(property.PropertyType);
                var type = underlying ?? property.PropertyType;
                if (type.IsEnum)
                    continue;

                var columnName = compatibilities.Select(c => c.ColumnName.GetValueOrDefault((entityType, property.Name))).FirstOrDefault(n => !string.IsNullOrEmpty(n)) ?? property.Name;
                var nullable = underlying != null || !property.PropertyType.IsValueType;

                ICreateTableColumnOptionOrWithColumnSyntax column;
                // A property of a type not listed below gets no column; nopCommerce maps byte[] to
                // a binary column, which this chain skips.
                if (type == typeof(string))
                    column = table.WithColumn(columnName).AsString(int.MaxValue);
                else if (type == typeof(int))
                    column = table.WithColumn(columnName).AsInt32();
                else if (type == typeof(long))
                    column = table.WithColumn(columnName).AsInt64();
                else if (type == typeof(bool))
                    column = table.WithColumn(columnName).AsBoolean();
                else if (type == typeof(decimal))
                    column = table.WithColumn(columnName).AsDecimal(18, 4);
                else if (type == typeof(double))
                    column = table.WithColumn(columnName).AsDouble();
                else if (type == typeof(DateTime))
                    column = table.WithColumn(columnName).AsDateTime();
                else if (type == typeof(Guid))
                    column = table.WithColumn(columnName).AsGuid();
                else
                    continue;

                if (nullable)
                    column.Nullable();
                else
                    column.NotNullable();
            }

            return table;
        }
    }
}
