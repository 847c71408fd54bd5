// Stand-in for Dapper.Contrib, which no registry here serves: only the attributes and calls this project uses.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Dapper.Contrib.Extensions
{
    [AttributeUsage(AttributeTargets.Class)]
    public class TableAttribute : Attribute
    {
        public TableAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class KeyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Property)]
    public class ComputedAttribute : Attribute { }

    public static class SqlMapperExtensions
    {
        static string TableName<T>() => typeof(T).GetCustomAttribute<TableAttribute>().Name;

        // Every property but [Key] and [Computed] is a column
        static List<string> Columns<T>() => typeof(T).GetProperties()
            .Where(p => !p.IsDefined(typeof(KeyAttribute)) && !p.IsDefined(typeof(ComputedAttribute)))
            .Select(p => p.Name).ToList();

        /// <summary>
        /// Inserts the entity into its table and returns the new id.
        /// </summary>
        public static Task<int> InsertAsync<T>(this IDbConnection connection, T entity, IDbTransaction transaction = null)
        {
            var cols = Columns<T>();
            var sql = $"INSERT INTO `{TableName<T>()}` ({string.Join(", ", cols.Select(c => $"`{c}`"))}) " +
                      $"VALUES ({string.Join(", ", cols.Select(c => "@" + c))}); SELECT LAST_INSERT_ID();";
            return connection.ExecuteScalarAsync<int>(sql, entity, transaction);
        }

        /// <summary>
        /// Updates the entity's row, found by its [Key]; true when a row matched.
        /// </summary>
        public static async Task<bool> UpdateAsync<T>(this IDbConnection connection, T entity, IDbTransaction transaction = null)
        {
            var key = typeof(T).GetProperties().First(p => p.IsDefined(typeof(KeyAttribute))).Name;
            var sql = $"UPDATE `{TableName<T>()}` SET {string.Join(", ", Columns<T>().Select(c => $"`{c}` = @{c}"))} WHERE `{key}` = @{key}";
            return await connection.ExecuteAsync(sql, entity, transaction) > 0;
        }
    }
}
