/*
 * Wraps one SQLite database file per plugin id inside the data directory. Every read method opens
 * the shared connection on first use and fills a DataTable through a new data adapter that it
 * keeps in DA. SaveRecords relies on that order: it reuses the adapter from the latest read, so a
 * read of the same table must come before it. It then builds delete, update and insert commands
 * for that adapter from the table's first primary key column. Reset clears the adapter, and
 * SaveRecords then throws until another read runs.
 */
using System;
using System.IO;
using System.Data;
using System.Data.SQLite;

namespace Brarelor.Cowbell {
    public class CowbellStorageManager {

        private string ConnStr;
        private SQLiteConnection Conn;
        private string PluginID = "";
        private string DataDir = "";
        private string DatabaseFile = "";
        /// <summary>
        /// Adapter from the most recent read; null before any read and after Reset.
        /// </summary>
        private SQLiteDataAdapter DA = null;

        public CowbellStorageManager(string id, string dir) {
            PluginID = id;
            DataDir = dir;
            // For example, id "quotes" and dir "data" give data/quotes.cds.
            DatabaseFile = Path.Combine(dir, id + ".cds");
            // The path is wrapped in double quotes inside the connection string so that paths
            // containing spaces stay one value.
            ConnStr = "data source=\"" + DatabaseFile + "\"";
            Conn = new System.Data.SQLite.SQLiteConnection(ConnStr);
        }

        /// <summary>
        /// Excecutes an arbitrary SQL query against the database
        /// without returning data.
        /// </summary>
        /// <param name="Query"></param>
        public void ExecSql(String Query) {
            // The connection is opened lazily and left open for later calls on this instance.
            if (Conn.State != System.Data.ConnectionState.Open) {
                Conn.Open();
            }
            using (System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand(Query, Conn)) {
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Excecutes an arbitrary SQL query against the database
        /// and returns the data.
        /// </summary>
        /// <param name="Query"></param>
        public System.Data.DataTable GetCustomData(string Query) {
            if (Conn.State != System.Data.ConnectionState.Open) {
                Conn.Open();
            }
            System.Data.DataTable dt = new System.Data.DataTable();
            System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand(Query, Conn);
            // Kept in DA so that a following SaveRecords can write changes made to dt back through
            // this adapter.
            DA = new System.Data.SQLite.SQLiteDataAdapter(cmd);
            // FillSchema runs before Fill so that dt gets its key columns; SaveRecords reads
            // dt.PrimaryKey[0] and fails if that array is empty.
            DA.FillSchema(dt, System.Data.SchemaType.Source);
            DA.Fill(dt);
            return dt;
        }

        /// <summary>
        /// Retrieves all data the record set of a Filename
        /// </summary>
        /// <param name="Filename"></param>
        /// <returns></returns>
        public System.Data.DataTable GetRecords(string Filename) {
            if (Conn.State != System.Data.ConnectionState.Open)
            {
                Conn.Open();
            }
            System.Data.DataTable dt = new System.Data.DataTable();
            // Filename is a table name placed directly into the SQL text.
            System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand("SELECT * FROM " + Filename, Conn);
            DA = new System.Data.SQLite.SQLiteDataAdapter(cmd);
            DA.FillSchema(dt, System.Data.SchemaType.Source);
            DA.Fill(dt);
            return dt;
        }

        /// <summary>
        /// Retrieves all data the record set of a Filename that matches Query
        /// </summary>
        /// <param name="Filename"></param>
        /// <param name="Query"></param>
        /// <returns></returns>
        public System.Data.DataTable GetRecords(string Filename, string Query) {
            if (Conn.State != System.Data.ConnectionState.Open)
            {
                Conn.Open();
            }
            System.Data.DataTable dt = new System.Data.DataTable();
            // Query is the body of a WHERE clause inserted as written; for example, "accounts" and
            // "acc_name = 'bob'" give SELECT * FROM accounts WHERE acc_name = 'bob'.
            System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand("SELECT * FROM " + Filename + " WHERE " + Query, Conn);
            try {
                DA = new System.Data.SQLite.SQLiteDataAdapter(cmd);
                DA.FillSchema(dt, System.Data.SchemaType.Source);
                DA.Fill(dt);
                return dt;
            }
            catch (Exception ex) {
                // Any failure is rethrown with the generated SQL text in the message and the
                // original exception kept as the inner one.
                throw new Exception("Invalid SQL: " + cmd.CommandText, ex);
            }
        }

        /// <summary>
        /// Retrieves the schema for the recordset of a Filename
        /// </summary>
        /// <param name="Filename"></param>
        /// <returns></returns>
        public System.Data.DataTable GetSchema(string Filename) {
            if (Conn.State != System.Data.ConnectionState.Open) {
                Conn.Open();
            }
            System.Data.DataTable dt = new System.Data.DataTable();
            System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand("SELECT * FROM " + Filename, Conn);
            DA = new System.Data.SQLite.SQLiteDataAdapter(cmd);
            // Only the columns and keys are loaded and no rows, so rows added to this table are
            // written as inserts by a later SaveRecords.
            DA.FillSchema(dt, System.Data.SchemaType.Source);
            return dt;
        }

        /// <summary>
        /// Saves a recordset to a Filename.
        /// </summary>
        /// <param name="Filename"></param>
        /// <param name="dt"></param>
        public void SaveRecords(string Filename, System.Data.DataTable dt) {
            if (DA == null) {
                throw new Exception("No transaction was begun.");
            }

            // Rows are deleted by matching the key column against the key value they had when they
            // were read.
            DA.DeleteCommand = new SQLiteCommand(Conn);
            DA.DeleteCommand.CommandText = "DELETE FROM " + Filename + " WHERE ";


            foreach (DataColumn dataCol in dt.Columns)
            {
                // dt must have at least one primary key column; only the first one is used here
                // and below.
                if (dataCol.ColumnName == dt.PrimaryKey[0].ColumnName)
                {
                    DA.DeleteCommand.CommandText += dataCol.ColumnName + " = @pkeyval";
                }
            }


            // The key is bound as Int32 from the Original row version, so a row is still found
            // even if its key was edited in the table.
            DA.DeleteCommand.Parameters.Add("@pkeyval", System.Data.DbType.Int32).SourceVersion = System.Data.DataRowVersion.Original;
            DA.DeleteCommand.Parameters["@pkeyval"].SourceColumn = dt.PrimaryKey[0].ColumnName;

            DA.UpdateCommand = new SQLiteCommand(Conn);
            DA.UpdateCommand.CommandText = "UPDATE " + Filename + " SET ";

            foreach (DataColumn dataCol in dt.Columns)
            {
                if (dataCol.ColumnName == dt.PrimaryKey[0].ColumnName)
                {

                }
                else
                {
                    
                    DA.UpdateCommand.CommandText += dataCol.ColumnName + "=@" + dataCol.ColumnName + ", ";
                    // Every non-key column is sent as String unless its type is DateTime.
                    System.Data.DbType dbtype = System.Data.DbType.String;
                    if (dataCol.DataType == typeof(DateTime))
                    {
                        dbtype = System.Data.DbType.DateTime;
                    }
                    DA.UpdateCommand.Parameters.Add("@" + dataCol.ColumnName, dbtype).SourceVersion = System.Data.DataRowVersion.Current;
                    DA.UpdateCommand.Parameters["@" + dataCol.ColumnName].SourceColumn = dataCol.ColumnName;
                }
            }

            // Removes the trailing ", " left by the last column. For example, key acc_id with
            // columns acc_name and acc_level gives UPDATE accounts SET acc_name=@acc_name,
            // acc_level=@acc_level WHERE acc_id = @pkeyval.
            DA.UpdateCommand.CommandText = DA.UpdateCommand.CommandText.TrimEnd(',',' ');
            DA.UpdateCommand.CommandText += " WHERE " + dt.PrimaryKey[0].ColumnName + " = @pkeyval";
            DA.UpdateCommand.Parameters.Add("@pkeyval", System.Data.DbType.Int32).SourceVersion = System.Data.DataRowVersion.Original;
            DA.UpdateCommand.Parameters["@pkeyval"].SourceColumn = dt.PrimaryKey[0].ColumnName;


            DA.InsertCommand = new SQLiteCommand(Conn);
            DA.InsertCommand.CommandText = "INSERT INTO " + Filename + "(";
            foreach (DataColumn dataCol in dt.Columns)
            {
                // The key column is written as ROWID with the value null, so SQLite assigns the
                // key; any key value set in an added row is ignored.
                if (dataCol.ColumnName == dt.PrimaryKey[0].ColumnName) {
                    DA.InsertCommand.CommandText += "ROWID,";
                    continue;
                }
                DA.InsertCommand.CommandText += dataCol.ColumnName + ",";
            }
            
            DA.InsertCommand.CommandText = DA.InsertCommand.CommandText.TrimEnd(',') + ") VALUES(";
            foreach (DataColumn dataCol in dt.Columns)
            {
                if (dataCol.ColumnName == dt.PrimaryKey[0].ColumnName)
                {
                    DA.InsertCommand.CommandText += "null,";
                    continue;
                }
                System.Data.DbType dbtype = System.Data.DbType.String;
                if (dataCol.DataType == typeof(DateTime))
                {
                    dbtype = System.Data.DbType.DateTime;
                }
                DA.InsertCommand.CommandText += "@" + dataCol.ColumnName + ",";
                DA.InsertCommand.Parameters.Add("@" + dataCol.ColumnName, dbtype).SourceVersion = System.Data.DataRowVersion.Current;
                DA.InsertCommand.Parameters["@" + dataCol.ColumnName].SourceColumn = dataCol.ColumnName;
            }
            // For example, this gives INSERT INTO accounts(ROWID,acc_name,acc_level)
            // VALUES(null,@acc_name,@acc_level).
            DA.InsertCommand.CommandText = DA.InsertCommand.CommandText.TrimEnd(',') + ")";
            // Each row runs the command for its RowState: Added rows insert, Modified rows update,
            // Deleted rows delete, and Unchanged rows are skipped.
            DA.Update(dt);
        }

        public void Reset() {
            // After this, SaveRecords throws until one of the read methods sets DA again.
            DA = null;
        }
    }
}
