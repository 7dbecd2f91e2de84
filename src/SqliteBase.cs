/*
 * Wraps one shared SQLite connection for queries and updates on the file at DbPath. Each query and
 * update helper runs on the connection from CreateAndOpenConn under _objLock and reports failure
 * through an out error string and a null, false or zero result. TestTable instead opens its own
 * connection, with the password in ConnString. DbPath must be set before the first call, because
 * the shared connection keeps the path it was created with.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;

using PelteTor.Logger;

namespace PelteTor.Common;

public class SqliteBase
{
    public static string DbPath = string.Empty;
    public static string PassWord = "YOUR_DB_PASSWORD";

    public static string ConnString =>
        $"Data Source={DbPath};password={PassWord}";

    private static SQLiteConnection _conn = null;

    public static object _objLock = new();

    public static SQLiteConnection CreateAndOpenConn()
    {
        try
        {
            // An open connection is reused; a closed one is reopened and keyed again.
            if (_conn == null || _conn.State != ConnectionState.Open)
            {
                if (_conn == null)
                {
                    Log.Info("系统创建数据库连接,数据库路径:" + DbPath);
                    _conn = new SQLiteConnection("Data Source=" + DbPath);
                }
                _conn.Open();

                string pwd = PassWord ?? string.Empty;
                using (SQLiteCommand sqlcom = _conn.CreateCommand())
                {
                    // Single quotes in the password are doubled so that it stays one SQL string
                    // literal.
                    sqlcom.CommandText = "PRAGMA key = '" + pwd.Replace("'", "''") + "';PRAGMA cipher_compatibility = 3";
                    sqlcom.Parameters.Clear();
                    sqlcom.ExecuteNonQuery();
                }
            }

            return _conn;
        }
        catch (Exception ex)
        {
            Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            // The broken connection is dropped so the next call builds a fresh one; a caller that
            // calls CreateCommand on the null result throws, and its catch turns that into sError.
            if (_conn != null)
            {
                _conn.Dispose();
                _conn = null;
            }
            return null;
        }
    }

    /// <summary>
    /// True only when listing the tables succeeds. On an error mentioning "encrypted", it also
    /// opens and closes a connection without a password, and the result is still false.
    /// </summary>
    public static bool TestPwd()
    {
        try
        {
            GetDataTable(out var strErr, "SELECT name FROM sqlite_master WHERE type='table'");
            if (string.IsNullOrEmpty(strErr)) return true;
            if (strErr.Contains("encrypted"))
            {
                SQLiteConnection conn = new SQLiteConnection($"Data Source={DbPath}");
                conn.Open();
                conn.Close();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
        }
        return false;
    }
    /// <summary>
    /// Returns true only when the table already existed. A missing table is created with id and
    /// name columns and false is returned, so for a new name the first call gives false and the
    /// next gives true.
    /// </summary>
    public static bool TestTable(string sTable)
    {
        var isExist = false;
        try
        {
            using var conn = new SQLiteConnection(ConnString);
            conn.Open();

            using var command = new SQLiteCommand();
            command.CommandText = "SELECT * FROM sqlite_master WHERE type='table' and name=@name";
            command.Parameters.AddWithValue("@name", sTable);
            command.Connection = conn;

            // Disposed on return, like the command and the connection, so nothing keeps the file
            // open or locked for other connections.
            using var dr = command.ExecuteReader();
            if (dr.Read())
            {
                isExist = true;
                return isExist;
            }
            // The reader must be closed before the command is reused.
            dr.Close();

            if (!isExist)
            {
                // Closing brackets in the name are doubled to keep it one bracketed identifier.
                command.CommandText = $"CREATE TABLE [{sTable?.Replace("]", "]]")}] (id int, name nvarchar(20))";
                command.ExecuteNonQuery();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
        }
        return isExist;
    }

    /// <summary>
    /// Returns null with sError set on failure, and an empty table when the query yields no rows.
    /// </summary>
    public static DataTable GetDataTable(out string sError, string sSQL)
    {
        DataTable dt = null;
        sError = string.Empty;
        try
        {
            lock (_objLock)
            {
                using (SQLiteCommand cmd = CreateAndOpenConn().CreateCommand())
                {
                    cmd.CommandText = sSQL;
                    SQLiteDataAdapter adapter = new SQLiteDataAdapter(cmd);
                    dt = new DataTable();
                    adapter.Fill(dt);
                }
            }
        }
        catch (Exception ex)
        {
            sError = ex.Message;
            Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
        }

        return dt;
    }

    /// <summary>
    /// Returns the first column of the first row, or null when the query fails or finds no rows.
    /// </summary>
    public static object GetSingle(out string sError, string sSQL)
    {
        DataTable dt = GetDataTable(out sError, sSQL);
        if (dt != null && dt.Rows.Count > 0)
        {
            return dt.Rows[0][0];
        }

        return null;
    }

    public static int GetMaxID(out string sError, string sKeyField, string sTableName)
    {
        // ifnull turns the max of an empty table into 0; with ids 3 and 7 the result is 7.
        DataTable dt = GetDataTable(out sError, "select ifnull(" + "max([" + sKeyField?.Replace("]", "]]") + "])" + ",0) as MaxID from [" + sTableName?.Replace("]", "]]") + "]");
        if (dt != null && dt.Rows.Count > 0)
        {
            return Convert.ToInt32(dt.Rows[0][0].ToString());
        }
        return 0;
    }

    /// <summary>
    /// True only when the statement affects at least one row, so an UPDATE that matches nothing
    /// returns false with an empty sError. By default the statement runs in a transaction that is
    /// rolled back on failure.
    /// </summary>
    public static bool UpdateData(out string sError, string sSQL, bool bUseTransaction = true)
    {
        int res = 0;
        sError = string.Empty;

        if (!bUseTransaction)
        {
            try
            {
                lock (_objLock)
                {
                    using (SQLiteCommand cmd = CreateAndOpenConn().CreateCommand())
                    {
                        cmd.CommandText = sSQL;
                        res = cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                sError = ex.Message;
                res = -1;
                Log.Error("DB Error:" + ex.Message + ex.InnerException + ex.StackTrace);
            }
        }
        else
        {
            SQLiteTransaction trans = null;
            lock (_objLock)
            {
                try
                {
                    SQLiteConnection conn = CreateAndOpenConn();
                    using (SQLiteCommand cmd = conn.CreateCommand())
                    {
                        trans = conn.BeginTransaction();
                        cmd.Transaction = trans;
                        cmd.CommandText = sSQL;
                        res = cmd.ExecuteNonQuery();
                        trans.Commit();
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("DB Error:" + ex.Message + ex.InnerException + ex.StackTrace);
                    sError = ex.Message;
                    res = -1;
                    if (trans != null)
                    {
                        trans.Rollback();
                    }
                }
            }
        }

        return res > 0;
    }
    /// <summary>
    /// Runs all statements in one transaction, committed together or rolled back together. The
    /// result reflects only the last statement: an insert of one row followed by an update of none
    /// commits both but returns false, and an empty list also returns false.
    /// </summary>
    public static bool UpdateDataWithTrans(out string sError, List<string> sSQL)
    {
        int res = 0;
        sError = string.Empty;
        SQLiteTransaction trans = null;
        lock (_objLock)
        {
            try
            {
                SQLiteConnection conn = CreateAndOpenConn();
                using (SQLiteCommand cmd = conn.CreateCommand())
                {
                    trans = conn.BeginTransaction();
                    cmd.Transaction = trans;
                    foreach (string sql in sSQL)
                    {
                        cmd.CommandText = sql;
                        res = cmd.ExecuteNonQuery();
                    }
                    trans.Commit();
                }
            }
            catch (Exception ex)
            {
                Log.Error("DB Error:" + ex.Message + ex.InnerException + ex.StackTrace);
                sError = ex.Message;
                res = -1;
                if (trans != null)
                {
                    trans.Rollback();
                }
            }
        }
        return res > 0;
    }
}
