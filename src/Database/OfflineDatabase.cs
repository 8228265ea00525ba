/*
 * Keeps an encrypted local SQLite cache of organization details, teams, templates, login data and
 * records behind one shared instance. Open connects to the file at dbPathName only when no
 * connection exists, and creates the seven tables. Most helpers call Open first, so the first use
 * connects; AddRecord, DeleteAllData and the transaction methods expect an open connection. Text
 * goes through Cryptor before storage and is bound as the @value parameter, while integer ids and
 * flags are put into the SQLiteConstants templates with string.Format. Command and query failures
 * are logged and swallowed rather than thrown, so callers get an empty list or nothing happens.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.SQLite;
using System.IO;
using SyvaRa.DataObjects;

namespace SyvaRa.Database
{
    class OfflineDatabase : IDisposable
    {
        public OfflineDatabase()
        {

        }

        /// <summary>
        /// Created with the type; Instance hands out this one object, so every caller shares the
        /// same connection and transaction fields.
        /// </summary>
        private static OfflineDatabase _Instance = new OfflineDatabase();

        internal static OfflineDatabase Instance
        {
            get { return _Instance; }
        }

        /// <summary>
        /// Evaluated once, when the type is first used; the file name is simply appended to the app
        /// data path.
        /// </summary>
        internal static readonly string dbPathName = Utils.GetAppDataPath() + "teamscache_v2";
        /// <summary>
        /// Null while closed; Open and Close use this null check as the open or closed state.
        /// </summary>
        SQLiteConnection SqliteConn;
        /// <summary>
        /// Holds the transaction started by BeginTransaction until EndTransaction commits it.
        /// </summary>
        SQLiteTransaction SqliteTransaction;

        /// <summary>
        /// Runs a statement with no parameters on the current connection. Any exception, including
        /// a constraint violation or a missing connection, is logged with the command text and
        /// swallowed, so the caller cannot tell success from failure.
        /// </summary>
        internal void ExecuteCommand(string command)
        {
            try
            {
                using (SQLiteCommand SqlCommand = new SQLiteCommand(command))
                {
                    SqlCommand.Connection = SqliteConn;
                    SqlCommand.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Log.Instance.WriteLine("**********  COMMAND FAILED : " + command);
                Log.Instance.WriteLine(ex.Message);
                Log.Instance.WriteLine(ex.StackTrace);
            }
        }

        internal void ExecuteCommand(string command, string textValue)
        {
            try
            {
                using (SQLiteCommand SqlCommand = new SQLiteCommand(command))
                {
                    SqlCommand.Connection = SqliteConn;
                    SqlCommand.Parameters.AddWithValue("@value", textValue ?? "");
                    SqlCommand.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Log.Instance.WriteLine("**********  COMMAND FAILED : " + command);
                Log.Instance.WriteLine(ex.Message);
                Log.Instance.WriteLine(ex.StackTrace);
            }
        }

        /// <summary>
        /// Returns the first column of every row as a string. On failure the error is logged and
        /// the rows read before it are still returned, so an empty list can mean either no rows or
        /// a failed query.
        /// </summary>
        internal List<string> ExecuteQuery(string query)
        {
            List<string> arrResult = new List<string>();
            try
            {
                using (SQLiteCommand command = new SQLiteCommand(query))
                {
                    command.Connection = SqliteConn;
                    using (System.Data.SQLite.SQLiteDataReader sqlite_datareader = command.ExecuteReader())
                    while (sqlite_datareader.Read())
                    {
                        // A NULL column cannot be cast to string, so such a row ends the read
                        // through the catch below.
                        arrResult.Add((string)sqlite_datareader[0]);
                    }
                }
            }
            catch(Exception ex)
            {
                Log.Instance.WriteLine("**********  Query FAILED : " + query);
                Log.Instance.WriteLine(ex.Message);
                Log.Instance.WriteLine(ex.StackTrace);
            }

            return arrResult;
        }

        /// <summary>
        /// Does nothing while connected. The create statements use if not exists, so they change
        /// the file only on first use, but they run again on every reconnect after Close.
        /// </summary>
        internal void Open()
        {
            if (SqliteConn == null)
            {
                SqliteConn = new SQLiteConnection("URI=File:" + OfflineDatabase.dbPathName);
                SqliteConn.Open();
                ExecuteCommand(SQLiteConstants.Query_CreateOrgDetailsTable);
                ExecuteCommand(SQLiteConstants.Query_CreateLoginInfoTable);
                ExecuteCommand(SQLiteConstants.Query_CreateOrgTeamsTable);
                ExecuteCommand(SQLiteConstants.Query_CreateTemplatesTable);
                ExecuteCommand(SQLiteConstants.Query_CreateRecordsTable);
                ExecuteCommand(SQLiteConstants.Query_CreateRecTeamMappingTable);
                ExecuteCommand(SQLiteConstants.Query_CreateRecUserMappingTable);
            }
        }

        internal void Close()
        {
            if (SqliteConn != null)
            {
                SqliteConn.Close();
                // Clearing the field lets the next Open build a fresh connection.
                SqliteConn = null;
            }
        }

        /// <summary>
        /// Does not call Open, so the connection must already be open. Example:
        /// {"id":5,"is_favorite":1,"teams":[{"team_id":2},{"team_id":7}]} stores the row (5,
        /// encrypted JSON, 1) and the mapping rows (5,2) and (5,7). Because failures are swallowed,
        /// a duplicate id keeps the old row while the mapping inserts still run.
        /// </summary>
        internal void AddRecord(JObject JRecord)
        {
            string strJRecord = Cryptor.Instance.EncryptText(JRecord.ToString(),"");
            string insertRecordQuery = string.Format(SQLiteConstants.Query_InsertRecordsTable , (int)JRecord["id"], (int)JRecord["is_favorite"]);
            ExecuteCommand(insertRecordQuery, strJRecord);

            // A missing or non-array teams value gives null here, so the record is stored without
            // team mappings and later counts as one of the user's own records.
            JArray recordTeams =  JRecord["teams"] as JArray;
            if (recordTeams != null)
            {
                foreach(JObject teamObj in recordTeams)
                {
                    string updateRecTeamMappingQuery = string.Format(SQLiteConstants.Query_InsertRecTeamMappingTable, (int)JRecord["id"], (int)teamObj["team_id"]);
                    ExecuteCommand(updateRecTeamMappingQuery);
                }
            }
        }

        /// <summary>
        /// Empties every table but keeps the schema; it does not call Open, so it needs an open
        /// connection.
        /// </summary>
        internal void DeleteAllData()
        {
            ExecuteCommand(SQLiteConstants.Query_DeleteOrgDetailsTable);
            ExecuteCommand(SQLiteConstants.Query_DeleteLoginInfoTable);
            ExecuteCommand(SQLiteConstants.Query_DeleteOrgTeamsTable);
            ExecuteCommand(SQLiteConstants.Query_DeleteRecordsTable);
            ExecuteCommand(SQLiteConstants.Query_DeleteTemplatesTable);
            ExecuteCommand(SQLiteConstants.Query_DeleteRecTeamMappingTable);
            ExecuteCommand(SQLiteConstants.Query_DeleteRecUserMappingTable);
        }

        /// <summary>
        /// Requires Open first, because SqliteConn is used without a check; pair it with
        /// EndTransaction, which commits what this started.
        /// </summary>
        internal void BeginTransaction()
        {
            SqliteTransaction = SqliteConn.BeginTransaction();
        }

        internal void EndTransaction()
        {
            // Throws if BeginTransaction was never called, because the field is still null.
            SqliteTransaction.Commit();
        }

        /// <summary>
        /// The table has no key, so each save appends another row instead of replacing the previous
        /// one.
        /// </summary>
        internal void SaveOrgDetails(string jObject)
        {
            Open();
            string insertQuery = Cryptor.Instance.EncryptText(jObject, "");
            string updateQuery = SQLiteConstants.Query_InsertOrgDetailsTable;
            ExecuteCommand(updateQuery, insertQuery);
        }

        /// <summary>
        /// Reads only the first row the select returns; on an empty table resultList[0] throws,
        /// whereas GetLoginData and GetAllTemplates return null.
        /// </summary>
        internal string GetOrgDetails()
        {
            Open();
            var resultList = ExecuteQuery(SQLiteConstants.Query_SelectOrgDetailsTable);
            return Cryptor.Instance.DecryptText(resultList[0], "");
        }

        internal void SaveOrgTeams(string jObject)
        {
            Open();
            string insertQuery = Cryptor.Instance.EncryptText(jObject, "");
            string updateQuery = SQLiteConstants.Query_InsertOrgTeamsTable;
            ExecuteCommand(updateQuery, insertQuery);
        }

        internal void SaveTemplates(string templates)
        {
            Open();

            string insertQuery = Cryptor.Instance.EncryptText(templates, "");
            string updateQuery = SQLiteConstants.Query_InsertTemplatesTable;
            ExecuteCommand(updateQuery, insertQuery);
        }

        internal string GetOrgTeams()
        {
            Open();
            var resultList = ExecuteQuery(SQLiteConstants.Query_SelectOrgTeamsTable);
            return Cryptor.Instance.DecryptText(resultList[0], "");
        }

        internal void SaveLoginData(string loginData)
        {
            Open();
            // The user's email is the second Cryptor argument here, so GetLoginData can decrypt
            // the row only while User.Instance.email holds the same value.
            string insertQuery = Cryptor.Instance.EncryptText(loginData, User.Instance.email);
            string updateQuery = SQLiteConstants.Query_InsertLoginInfoTable;
            ExecuteCommand(updateQuery, insertQuery);
        }

        internal string GetLoginData()
        {
            Open();
            var resultList = ExecuteQuery(SQLiteConstants.Query_SelectLoginInfoTable);
            if (resultList.Count > 0)
            {
                return Cryptor.Instance.DecryptText(resultList[0], User.Instance.email);
            }

            return null;
        }

        internal string GetAllTemplates()
        {
            Open();
            var resultList = ExecuteQuery(SQLiteConstants.Query_SelectAllTemplatesTable);
            if (resultList.Count > 0)
            {
                return Cryptor.Instance.DecryptText(resultList[0],"");
            }

            return null;
        }

        /// <summary>
        /// Returns the stored encrypted strings as they are; unlike GetRecordWithId, the caller
        /// must decrypt each entry.
        /// </summary>
        internal List<string> GetRecordsAll()
        {
            Open();
            var resultList = ExecuteQuery(SQLiteConstants.Query_SelectAllRecordsTable);
            return resultList;
        }

        internal List<string> GetAllUserRecords()
        {
            Open();
            var resultList = ExecuteQuery(SQLiteConstants.Query_SelectAllUsersRecordsTable);
            return resultList;
        }

        /// <summary>
        /// A record is shared when its id appears in the team mapping table; GetAllUserRecords
        /// returns exactly the other records.
        /// </summary>
        internal List<string> GetAllSharedRecords()
        {
            Open();
            var resultList = ExecuteQuery(SQLiteConstants.Query_SelectAllSharedRecordsTable);
            return resultList;
        }

        internal List<string> GetAllFavoriteRecords()
        {
            Open();
            var resultList = ExecuteQuery(SQLiteConstants.Query_SelectAllFavoriteRecordsTable);
            return resultList;
        }

        /// <summary>
        /// Expects the id to exist: a missing record gives an empty list, and resultList[0] throws.
        /// </summary>
        internal string GetRecordWithId(int recordId)
        {
            Open();
            string strQuery = string.Format(SQLiteConstants.Query_SelectRecordsTable_WithId,recordId);
            List<string> resultList = ExecuteQuery(strQuery);
            return Cryptor.Instance.DecryptText(resultList[0],"");
        }

        internal List<string> GetAllRecordsInTeam(int teamId)
        {
            Open();
            string strQuery = string.Format(SQLiteConstants.Query_SelectAllRecordsTable_WithTeamId, teamId);
            List<string> resultList = ExecuteQuery(strQuery);
            return resultList;
        }

        /// <summary>
        /// Only closes the connection; any later call that runs Open reconnects, so the shared
        /// instance stays usable.
        /// </summary>
        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// The template uses insert or replace, so this also creates the row when recordId is new,
        /// and team mappings are left unchanged. Unlike AddRecord, the id comes from the argument,
        /// not from JRecord.
        /// </summary>
        internal void UpdateRecord(int recordId,JObject JRecord)
        {
            Open();
            string strJRecord = Cryptor.Instance.EncryptText(JRecord.ToString(), "");
            string strQuery = string.Format(SQLiteConstants.Query_UpdateRecordsTable, recordId, (int)JRecord["is_favorite"]);
            ExecuteCommand(strQuery, strJRecord);
        }

        internal void UpdateRecord_favorite(int recordId, Boolean IsFavorite)
        {
            Open();
            // The template takes the flag first and the id second, the reverse of the other record
            // templates; true is stored as 1 so the favorites query matches it.
            string strQuery = string.Format(SQLiteConstants.Query_UpdateFavorite, IsFavorite? 1 : 0, recordId);
            ExecuteCommand(strQuery);
        }

        internal void DeleteRecord(int recordId)
        {
            Open();
            // recordId is an int put straight into the SQL text, so no parameter binding is used.
            string strQuery = string.Format(SQLiteConstants.Query_DeleteRecordFromRecordsTable, recordId);
            ExecuteCommand(strQuery);
        }
    }
}
