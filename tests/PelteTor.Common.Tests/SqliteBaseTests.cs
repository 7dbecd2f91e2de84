/*
 * Tests SqliteBase's static helpers on one encrypted database file in a fresh temporary folder,
 * configured once in the static constructor. Each test uses its own table, t1 to t4, so no test
 * depends on another's rows. The tests cover single updates with and without a transaction, scalar
 * and table queries, the largest ID, all-or-nothing batches, table checks and the file's header.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace PelteTor.Common.Tests
{
    /// <summary>
    /// SqliteBase keeps one static connection, so these tests share one database file.
    /// </summary>
    public class SqliteBaseTests
    {
        private static readonly string DbFile = TestLib.TempDir() + "test.db";

        static SqliteBaseTests()
        {
            SqliteBase.DbPath = DbFile;
            SqliteBase.PassWord = "k'ey1";
        }

        [Fact]
        public void UpdateData_CreatesAndFills_WithAndWithoutTransaction()
        {
            // False with an empty err is not a failure: the table is created. Only the inserts
            // below, which change rows, return true.
            Assert.False(SqliteBase.UpdateData(out string err, "CREATE TABLE t1 (id int, name text)", false));
            Assert.Equal("", err);

            Assert.True(SqliteBase.UpdateData(out err, "INSERT INTO t1 VALUES (1, 'a')", false));
            Assert.True(SqliteBase.UpdateData(out err, "INSERT INTO t1 VALUES (7, 'b')"));
            // A failing statement returns false and puts the SQLite message, which names the
            // table, in err.
            Assert.False(SqliteBase.UpdateData(out err, "INSERT INTO missing VALUES (1)"));
            Assert.Contains("missing", err);

            Assert.Equal(2, SqliteBase.GetDataTable(out err, "SELECT * FROM t1").Rows.Count);
            Assert.Equal("b", SqliteBase.GetSingle(out err, "SELECT name FROM t1 WHERE id = 7"));
            Assert.Null(SqliteBase.GetSingle(out err, "SELECT name FROM t1 WHERE id = 3"));
            // The largest of ids 1 and 7.
            Assert.Equal(7, SqliteBase.GetMaxID(out err, "id", "t1"));
        }

        [Fact]
        public void GetMaxID_OnEmptyTable_IsZero()
        {
            SqliteBase.UpdateData(out _, "CREATE TABLE IF NOT EXISTS t2 (id int)");

            Assert.Equal(0, SqliteBase.GetMaxID(out string err, "id", "t2"));
            Assert.Equal("", err);
        }

        [Fact]
        public void UpdateDataWithTrans_CommitsAllOrNone()
        {
            SqliteBase.UpdateData(out _, "CREATE TABLE IF NOT EXISTS t3 (id int)");

            Assert.True(SqliteBase.UpdateDataWithTrans(out string err, new List<string> { "INSERT INTO t3 VALUES (1)", "INSERT INTO t3 VALUES (2)" }));
            // The second statement fails, so the batch's first insert is rolled back and the count
            // stays 2, which comes back as a long.
            Assert.False(SqliteBase.UpdateDataWithTrans(out err, new List<string> { "INSERT INTO t3 VALUES (3)", "INSERT INTO nowhere VALUES (4)" }));

            Assert.NotEqual("", err);
            Assert.Equal(2L, SqliteBase.GetSingle(out err, "SELECT count(*) FROM t3"));
        }

        /// <summary>
        /// How many of this process's open files are the database file.
        /// </summary>
        private static int OpenHandles()
        {
            // Linux only: each /proc/self/fd entry is a link to one open file.
            return Directory.GetFiles("/proc/self/fd").Count(f => new FileInfo(f).LinkTarget == DbFile);
        }

        [Fact]
        public void TestTable_CreatesAMissingTable_LeavesNoConnectionOpen_AndTheFileIsEncrypted()
        {
            Assert.True(SqliteBase.TestPwd());
            int open = OpenHandles();
            // The first call reports the table missing and creates it; the second finds it.
            Assert.False(SqliteBase.TestTable("t4"));
            Assert.True(SqliteBase.TestTable("t4"));
            // An unchanged count of handles on the file shows TestTable closed its connection.
            Assert.Equal(open, OpenHandles());

            byte[] head = new byte[15];
            using (var file = new FileStream(DbFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                file.ReadExactly(head);
            }
            // A plain SQLite file starts with this 15-byte header, so any other bytes show the
            // file is encrypted.
            Assert.NotEqual("SQLite format 3", Encoding.ASCII.GetString(head));
        }
    }
}
