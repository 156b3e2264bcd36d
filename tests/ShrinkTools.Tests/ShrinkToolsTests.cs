using System;
using System.Configuration;
using System.IO;
using System.Threading;
using Microsoft.Data.Sqlite;
using PELDEBEX.ServerCluster.Depot;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PELDEBEX.ServerCluster.Personal.ShrinkTools.Tests
{
    // Each test runs on a fresh "Default" database made from schema.sql, with one lower-case depot folder.
    public class ShrinkToolsTests : IDisposable
    {
        private readonly Guid depotId = Guid.NewGuid();
        private readonly string depotPath = Path.Combine(Path.GetTempPath(), "shrinktools-" + Guid.NewGuid());
        private readonly string transactionFile;

        public ShrinkToolsTests()
        {
            transactionFile = depotPath + ".json";
            Directory.CreateDirectory(depotPath);
            SqliteConnection.ClearAllPools();
            File.Delete("shrink.db");
            Sql(File.ReadAllText("schema.sql"));
            Sql($"insert into depots values ('{depotId}', '{depotPath}')");
        }

        public void Dispose()
        {
            Directory.Delete(depotPath, true);
            File.Delete(transactionFile);
        }

        [Fact]
        public void StartedManagerRemovesEmptyDepotFoldersAndKeepsOnesWithFiles()
        {
            Directory.CreateDirectory(Path.Combine(depotPath, "empty", "nested"));
            var kept = AddFile("kept/file.bin");

            new ShrinkToolsManager(new DepotService()).Start();

            for (var i = 0; i < 300 && Directory.Exists(Path.Combine(depotPath, "empty")); i++)
            {
                Thread.Sleep(100);
            }

            Assert.False(Directory.Exists(Path.Combine(depotPath, "empty")));
            Assert.True(File.Exists(kept));
        }

        private string AddFile(string objectPath)
        {
            var fullPath = Path.Combine(depotPath, objectPath);
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
            File.WriteAllText(fullPath, "binary");
            return fullPath;
        }

        private static object Sql(string sql)
        {
            using var connection = new SqliteConnection(ConfigurationManager.ConnectionStrings["Default"].ConnectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            return command.ExecuteScalar();
        }
    }
}
