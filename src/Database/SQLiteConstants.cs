/*
 * Holds the SQL text for the local cache's seven tables, grouped into create, insert, delete,
 * select and update statements. There are two kinds of placeholder: @value is bound as a parameter
 * by OfflineDatabase.ExecuteCommand and carries the encrypted JSON, while {0} and {1} are filled
 * with integer ids or flags by string.Format before the statement runs. Four single-column tables
 * hold JSON blobs, and the records table is linked to teams and users through two mapping tables
 * keyed by pairs of ids.
 */
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SyvaRa.Database
{
    class SQLiteConstants
    {
        public SQLiteConstants()
        {
        }

        /// <summary>
        /// These single-column tables have no key, so every insert adds a row, and readers take the
        /// first row returned.
        /// </summary>
        public static readonly string Query_CreateOrgDetailsTable = "create table if not exists org_details_table( details_json text); ";
        public static readonly string Query_CreateOrgTeamsTable = "create table if not exists org_teams_table( teams_json text); ";
        public static readonly string Query_CreateTemplatesTable = "create table if not exists templates_table( templates_json text); ";
        public static readonly string Query_CreateLoginInfoTable = "create table if not exists login_info_table( login_json text); ";
        /// <summary>
        /// id is the integer primary key, so a plain insert of an existing id fails while the
        /// update template replaces that row; is_favorite holds 1 or 0.
        /// </summary>
        public static readonly string Query_CreateRecordsTable = "create table if not exists records_table( id integer primary key, record_json text,is_favorite integer); ";
        /// <summary>
        /// The composite key allows each record and team pair once, so inserting the same pair
        /// again fails.
        /// </summary>
        public static readonly string Query_CreateRecTeamMappingTable = "create table if not exists record_team_mapping_table( record_id integer, team_id integer, primary key(record_id, team_id)); ";
        public static readonly string Query_CreateRecUserMappingTable = "create table if not exists record_user_mapping_table( record_id integer, user_id integer, primary key(record_id, user_id)); ";

        public static readonly string Query_InsertOrgDetailsTable= "insert into org_details_table values(@value); ";
        public static readonly string Query_InsertTemplatesTable = "insert into templates_table values(@value); ";
        public static readonly string Query_InsertLoginInfoTable = "insert into login_info_table values(@value); ";
        public static readonly string Query_InsertOrgTeamsTable = "insert into org_teams_table values(@value); ";
        
        public static readonly string Query_InsertRecordsTable = "insert into records_table values({0}, @value, {1}); ";
        public static readonly string Query_InsertRecTeamMappingTable= "insert into record_team_mapping_table values({0}, {1}); ";
        public static readonly string Query_InsertRecUserMappingTable= "insert into record_user_mapping_table values({0}, {1}); ";

        /// <summary>
        /// These remove rows only; the tables remain, so later inserts work without recreating
        /// them.
        /// </summary>
        public static readonly string Query_DeleteOrgDetailsTable = "delete from org_details_table; ";
        public static readonly string Query_DeleteLoginInfoTable = "delete from login_info_table; ";
        public static readonly string Query_DeleteOrgTeamsTable = "delete from org_teams_table; ";
        public static readonly string Query_DeleteRecordsTable = "delete from records_table; ";
        public static readonly string Query_DeleteTemplatesTable = "delete from templates_table; ";
        public static readonly string Query_DeleteRecTeamMappingTable = "delete from record_team_mapping_table; ";
        public static readonly string Query_DeleteRecUserMappingTable = "delete from record_user_mapping_table; ";

        public static readonly string Query_SelectOrgDetailsTable = "select details_json from org_details_table;";
        public static readonly string Query_SelectLoginInfoTable = "select login_json from login_info_table;";
        public static readonly string Query_SelectOrgTeamsTable = "select teams_json from org_teams_table;";
        public static readonly string Query_SelectAllRecordsTable = "select record_json from records_table;";
        /// <summary>
        /// The user's own records are those shared with no team, the rest of the shared query's.
        /// </summary>
        public static readonly string Query_SelectAllUsersRecordsTable = "select record_json from records_table where id not in (select record_id from record_team_mapping_table);";
        public static readonly string Query_SelectAllTemplatesTable = "select templates_json from templates_table;";
        /// <summary>
        /// Only rows whose flag is exactly 1 count as favorites; any other value is excluded.
        /// </summary>
        public static readonly string Query_SelectAllFavoriteRecordsTable = "select record_json from records_table where is_favorite = 1;";
        /// <summary>
        /// A record with several team rows is still returned once, because the subquery is used as
        /// a set.
        /// </summary>
        public static readonly string Query_SelectAllSharedRecordsTable = "select record_json from records_table where id in (select record_id from record_team_mapping_table);";

        public static readonly string Query_SelectRecordsTable_WithId = "select record_json from records_table where id = {0};";
        /// <summary>
        /// Example: with mappings (5,2) and (5,7), team_id 7 returns record 5 and team_id 3 returns
        /// nothing.
        /// </summary>
        public static readonly string Query_SelectAllRecordsTable_WithTeamId = "select record_json from records_table where id in (select record_id from record_team_mapping_table where team_id={0});";

        /// <summary>
        /// Writes all three columns, so a missing row is created and an existing one is
        /// overwritten, favorite flag included.
        /// </summary>
        public static readonly string Query_UpdateRecordsTable= "insert or replace into records_table (id, record_json, is_favorite) values({0}, @value, {1});";
        public static readonly string Query_DeleteRecordFromRecordsTable= "delete from records_table where id={0}; ";
        /// <summary>
        /// {0} is a record id; every mapping row for that record is removed.
        /// </summary>
        public static readonly string Query_DeleteEntriesFromRecordTeamMappingTable= "delete from record_team_mapping_table where record_id={0}; ";
        public static readonly string Query_DeleteEntriesFromRecordUserMappingTable= "delete from record_user_mapping_table where record_id={0}; ";
        /// <summary>
        /// {0} is the 1 or 0 flag and {1} the record id; an unknown id updates no rows.
        /// </summary>
        public static readonly string Query_UpdateFavorite= "update records_table set is_favorite={0} where id = {1};";
    }
}
