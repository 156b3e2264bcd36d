/*
 * Integration tests build a temporary depot folder and matching database rows, run one shrink pass
 * or the manager, then check which files and rows survive. Every test shares shrink.db and the
 * test host's App.config, so parallel runs are turned off for the whole assembly. AddBinary,
 * AddFile and Sql create the fixtures and read the results. Shrink wires a ShrinkToolsBiz to the
 * given item DAO, a per-test JSON transaction file and the depot service.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Data.Sqlite;
using PELDEBEX.ServerCluster.Depot;
using PELDEBEX.ServerCluster.Personal.ShrinkTools.ItemDao;
using PELDEBEX.ServerCluster.Personal.ShrinkTools.TransactionDao;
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
            // The transaction file sits beside the depot folder, not inside it, so folder cleanup
            // never touches it and Dispose must delete it separately.
            transactionFile = depotPath + ".json";
            Directory.CreateDirectory(depotPath);
            // Pooled connections from the previous test could still hold shrink.db open, so the
            // pools are cleared before the file is deleted.
            SqliteConnection.ClearAllPools();
            File.Delete("shrink.db");
            // Microsoft.Data.Sqlite runs every statement in the command text, so the whole schema
            // loads in one call.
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
            // Two levels of empty folders: "empty" only disappears once "nested" has been removed
            // first.
            Directory.CreateDirectory(Path.Combine(depotPath, "empty", "nested"));
            var kept = AddFile("kept/file.bin");

            // Start returns without waiting for the pass, hence the polling below.
            new ShrinkToolsManager(new DepotService()).Start();

            // Polls at most 300 times 100 ms, about 30 s, and stops as soon as the folder is gone.
            for (var i = 0; i < 300 && Directory.Exists(Path.Combine(depotPath, "empty")); i++)
            {
                Thread.Sleep(100);
            }

            Assert.False(Directory.Exists(Path.Combine(depotPath, "empty")));
            Assert.True(File.Exists(kept));
        }

        [Fact]
        public void StartedManagerWithoutIntervalSettingWaitsTheDefaultIntervalAfterAPass()
        {
            // Edits the test host's config file on disk. RefreshSection makes ConfigurationManager
            // re-read it instead of returning the cached value.
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            config.AppSettings.Settings.Remove("IntervalInHours");
            config.Save();
            ConfigurationManager.RefreshSection("appSettings");
            try
            {
                StartedManagerRemovesEmptyDepotFoldersAndKeepsOnesWithFiles();
                // A folder created after the first pass must still exist a second later, so no
                // second pass ran within that second.
                Directory.CreateDirectory(Path.Combine(depotPath, "later"));
                Thread.Sleep(1000);
                Assert.True(Directory.Exists(Path.Combine(depotPath, "later")));
            }
            finally
            {
                // Runs even when an assertion fails, putting IntervalInHours back as 1 for the
                // tests that follow.
                config.AppSettings.Settings.Add("IntervalInHours", "1");
                config.Save();
                ConfigurationManager.RefreshSection("appSettings");
            }
        }

        [Fact]
        public void EmailShrinkDeletesUnreferencedBinariesInBatchesAndClearsTheirSizeIds()
        {
            var unreferenced = Enumerable.Range(0, 51).Select(_ => Guid.NewGuid()).ToList();
            var unreferencedFiles = unreferenced.Select(id => AddBinary(id)).ToList();
            var named = Guid.NewGuid();
            var namedFile = AddBinary(named);
            // icontant takes ContentId then BinarySizeId. A ContentId match is what keeps a
            // binary.
            Sql($"insert into icontant values ('{named}', null)");
            // A BinarySizeId reference does not keep unreferenced[0]: it is still expected
            // deleted, and the pointer reset to 0.
            Sql($"insert into icontant values ('{Guid.NewGuid()}', '{unreferenced[0]}')");

            Shrink(new EmailDao());

            // Only the named id remains, so all 51 unreferenced rows were removed.
            Assert.Equal(named.ToString(), Sql("select group_concat(id) from binaries"));
            Assert.All(unreferencedFiles, file => Assert.False(File.Exists(file)));
            Assert.True(File.Exists(namedFile));
            Assert.Equal("0", Sql($"select BinarySizeId from icontant where ContentId != '{named}'"));
            // A finished pass leaves the transaction file with no items.
            Assert.Empty(new TransactionDao.TransactionDao(transactionFile).TransactionItems);
        }

        [Fact]
        public void CalendarShrinkKeepsNamedBinariesAndDeletesEmptyDocuments()
        {
            var unreferenced = AddBinary(Guid.NewGuid());
            Guid inDocument = Guid.NewGuid(), inCalendar = Guid.NewGuid();
            var kept = new[] { AddBinary(inDocument), AddBinary(inCalendar) };
            Sql($"insert into ctndocument values ('named', '{inDocument}', null)");
            Sql($"insert into icalendar values ('{inCalendar}', null)");
            // The "empty" document has no binary. Its rows in ctndocument, ctntmap and ctncontat
            // are all expected gone.
            Sql("insert into ctndocument values ('empty', null, null); insert into ctntmap values ('empty'); insert into ctncontat values ('empty')");

            Shrink(new CalendarDao());

            Assert.False(File.Exists(unreferenced));
            Assert.All(kept, file => Assert.True(File.Exists(file)));
            // SQLite's count(*) comes back as a long, hence 2L.
            Assert.Equal(2L, Sql("select count(*) from binaries"));
            Assert.Equal("named", Sql("select group_concat(CtnId) from ctndocument"));
            Assert.Equal(0L, Sql("select (select count(*) from ctntmap) + (select count(*) from ctncontat)"));
        }

        [Fact]
        public void CommentShrinkDeletesDataFlowNodesWithoutPosts()
        {
            Guid orphan = Guid.NewGuid(), posted = Guid.NewGuid();
            // Each node gets a row in both the binaries and dataflownode tables.
            var orphanFile = AddBinary(orphan, "binaries", "dataflownode");
            var postedFile = AddBinary(posted, "binaries", "dataflownode");
            Sql($"insert into integrityposts values ('{posted}', 1)");

            Shrink(new CommentDao());

            Assert.False(File.Exists(orphanFile));
            Assert.True(File.Exists(postedFile));
            Assert.Equal(posted.ToString(), Sql("select group_concat(id) from binaries"));
        }

        [Fact]
        public void ShrinkFirstFinishesTheCutShortPassInTheTransactionFile()
        {
            var id = Guid.NewGuid();
            var file = AddBinary(id);
            Sql($"insert into icontant values ('{id}', null)");
            // Simulates a cut-short pass: the listed binary is deleted even though icontant still
            // names it.
            new TransactionDao.TransactionDao(transactionFile).Add(new[] { new TransactionItem(id, file) });

            Shrink(new EmailDao());

            Assert.False(File.Exists(file));
            Assert.Equal(0L, Sql("select count(*) from binaries"));
            Assert.Empty(new TransactionDao.TransactionDao(transactionFile).TransactionItems);
        }

        [Fact]
        public void ShrinkLeavesATransactionFileItCannotParseAndItsBinariesAlone()
        {
            var file = AddBinary(Guid.NewGuid());
            // Truncated JSON that cannot be parsed.
            File.WriteAllText(transactionFile, "[{\"BinaryFileId\":");

            Assert.ThrowsAny<Exception>(() => Shrink(new EmailDao()));

            // The unreadable file is left byte for byte, and no binary file or row was removed.
            Assert.Equal("[{\"BinaryFileId\":", File.ReadAllText(transactionFile));
            Assert.True(File.Exists(file));
            Assert.Equal(1L, Sql("select count(*) from binaries"));
        }

        private void Shrink(IItemDao itemDao)
        {
            new ShrinkToolsBiz(itemDao, new TransactionDao.TransactionDao(transactionFile), new DepotService()).Shrink();
        }

        // A file in the depot at {id}/file.bin, and a row (id, DepotId, ObjectPath) for it in each table.
        private string AddBinary(Guid id, params string[] tables)
        {
            var objectPath = id + "/file.bin";
            // DefaultIfEmpty yields "binaries" when no table is given.
            foreach (var table in tables.DefaultIfEmpty("binaries"))
            {
                Sql($"insert into {table} values ('{id}', '{depotId}', '{objectPath}')");
            }

            return AddFile(objectPath);
        }

        private string AddFile(string objectPath)
        {
            var fullPath = Path.Combine(depotPath, objectPath);
            // Creates the parent folder, for example depotPath/{id}, before writing.
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
            File.WriteAllText(fullPath, "binary");
            return fullPath;
        }

        /// <summary>
        /// Opens a fresh connection each call. ExecuteScalar returns the first column of the first
        /// row, or null for statements such as inserts.
        /// </summary>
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
