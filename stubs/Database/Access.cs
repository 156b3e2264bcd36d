// Stand-in for the PELDEBEX cluster's database access layer, which can't be had:
// one connection to the App.config connection string of that name, a SQLite file through Microsoft.Data.Sqlite.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Reflection;
using Microsoft.Data.Sqlite;

namespace PELDEBEX.ServerCluster.Database
{
    public sealed class Access : IDisposable
    {
        private readonly SqliteConnection connection;
        private SqliteTransaction transaction;

        private Access(string connectionString)
        {
            connection = new SqliteConnection(connectionString);
            connection.Open();
        }

        public static Access NewAccess(string name)
        {
            return new Access(ConfigurationManager.ConnectionStrings[name].ConnectionString);
        }

        // One T a row, each property set from the column of the same name (case ignored); Guids are stored as text.
        public IList<T> LoadAll<T>(string query, object parameters, int timeoutSeconds) where T : new()
        {
            using var command = NewCommand(query);
            command.CommandTimeout = timeoutSeconds;
            var rows = new List<T>();
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var row = new T();
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    var property = typeof(T).GetProperty(reader.GetName(i), BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance);
                    if (property != null && !reader.IsDBNull(i))
                    {
                        var value = reader.GetValue(i);
                        property.SetValue(row, property.PropertyType == typeof(Guid) ? Guid.Parse(value.ToString()) : Convert.ChangeType(value, property.PropertyType));
                    }
                }

                rows.Add(row);
            }

            return rows;
        }

        public void BeginTransaction(IsolationLevel isolationLevel)
        {
            transaction = connection.BeginTransaction(isolationLevel);
        }

        public int ExecuteCommand(string sql)
        {
            using var command = NewCommand(sql);
            return command.ExecuteNonQuery();
        }

        public void CommitTransaction()
        {
            transaction.Commit();
            transaction = null;
        }

        // A transaction not committed by now is rolled back.
        public void Dispose()
        {
            transaction?.Dispose();
            connection.Dispose();
        }

        private SqliteCommand NewCommand(string sql)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            command.Transaction = transaction;
            return command;
        }
    }
}
