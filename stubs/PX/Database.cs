// A plain stand-in for the ERP host's data access: PXDatabase and PXTransactionScope on MariaDB through
// MySqlConnector, values as parameters. The host's rows are kept per company, in a CompanyName column.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MySqlConnector;

namespace PX.Data
{
    public class PXDataFieldAssign
    {
        internal string Column; internal object Value;
    }
    public class PXDataFieldAssign<TField> : PXDataFieldAssign
    {
        public PXDataFieldAssign(object value) { Column = PXCache.FieldName(typeof(TField)); Value = value; }
    }

    public static class PXDatabase
    {
        /// <summary>The setting LANNEDOR_DB, else the local database that stubs/start.sh makes.</summary>
        public static string ConnectionString => Environment.GetEnvironmentVariable("LANNEDOR_DB") ?? "Server=localhost;Database=lannedor;User ID=lannedor;Password=lannedor";

        internal static MySqlConnection Open()
        {
            var connection = new MySqlConnection(ConnectionString);
            connection.Open();
            return connection;
        }

        static void Run(string sql, IEnumerable<object> values, Action<MySqlCommand> run)
        {
            var transaction = PXTransactionScope.Transaction;
            var connection = transaction?.Connection ?? Open();
            try
            {
                using (var command = new MySqlCommand(sql, connection, transaction))
                {
                    int i = 0;
                    foreach (var value in values) command.Parameters.AddWithValue("@p" + i++, value);
                    run(command);
                }
            }
            finally { if (transaction == null) connection.Dispose(); }
        }
        static string Parameters(int count) => string.Join(", ", Enumerable.Range(0, count).Select(i => "@p" + i));

        public static void Insert<T>(params PXDataFieldAssign[] values) where T : IBqlTable =>
            Run("INSERT INTO " + typeof(T).Name + " (" + string.Join(", ", values.Select(v => v.Column)) + ") VALUES (" + Parameters(values.Length) + ")",
                values.Select(v => v.Value), c => c.ExecuteNonQuery());

        internal static List<PropertyInfo> Columns(PXCache cache) => cache.Fields.Where(f => f.GetCustomAttribute<PXDBFieldAttribute>() != null).ToList();

        /// <summary>Reads the signed-in company's rows; each row's original is kept for GetOriginal.</summary>
        internal static List<object> Select(PXCache cache)
        {
            var rows = new List<object>();
            var columns = Columns(cache);
            Run("SELECT * FROM " + cache.ItemType.Name + " WHERE CompanyName = @p0", new object[] { PXAccess.GetCompanyName() }, command =>
            {
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        var row = (PXBqlTable)Activator.CreateInstance(cache.ItemType);
                        foreach (var column in columns)
                            column.SetValue(cache.Owner(row, column), reader[column.Name] is DBNull ? null : reader[column.Name]);
                        rows.Add(row);
                        cache.Originals[row] = row.Copy();
                    }
            });
            return rows;
        }

        internal static void Save(PXCache cache, object row)
        {
            var columns = Columns(cache);
            Run("REPLACE INTO " + cache.ItemType.Name + " (CompanyName, " + string.Join(", ", columns.Select(c => c.Name)) + ") VALUES (" + Parameters(columns.Count + 1) + ")",
                new object[] { PXAccess.GetCompanyName() }.Concat(columns.Select(c => c.GetValue(cache.Owner(row, c)))), c => c.ExecuteNonQuery());
        }
    }

    /// <summary>A transaction on this thread; the outermost scope commits when completed, else rolls back.</summary>
    public class PXTransactionScope : IDisposable
    {
        [ThreadStatic] static PXTransactionScope current;
        readonly PXTransactionScope parent;
        readonly MySqlTransaction transaction;
        bool completed;

        public PXTransactionScope()
        {
            parent = current;
            transaction = parent?.transaction ?? PXDatabase.Open().BeginTransaction();
            current = this;
        }
        public static bool IsScoped => current != null;
        internal static MySqlTransaction Transaction => current?.transaction;
        public bool HasParent => parent != null;
        public void Complete() => completed = true;
        public void Dispose()
        {
            current = parent;
            if (parent != null) return;
            var connection = transaction.Connection;
            if (completed) transaction.Commit(); else transaction.Rollback();
            connection.Dispose();
        }
    }
}
