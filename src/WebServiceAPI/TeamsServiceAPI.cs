/*
 * Turns calls from the rest of the app into HTTP requests against the login, organization, record,
 * team and user endpoints, and hands back the parsed JSON reply. Most methods follow one path.
 * They build a JSON body with a JsonTextWriter or JObject, or a multipart form for uploads. They
 * join one of the Constants base addresses with a path from the fields below and send the request
 * through the shared NetworkCall.Instance. The reply text then goes to ParseResponse, which yields
 * a JObject or null. The single instance registers itself as NetworkCall's UnauthorizedCallback;
 * its OnUnauthorized signs in again with the credentials held in User.Instance and, on failure,
 * calls the handler stored in refCallbackCriticalAuthError, which must be set first. The icon
 * search goes out through WebClient instead of NetworkCall.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Services;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using SyvaRa.DataObjects;
namespace SyvaRa.WebServiceAPI
{
    /// <summary>
    /// Apart from OnUnauthorized, every method is static and shares nothing but the path fields
    /// below, NetworkCall.Instance, Constants.Instance and User.Instance. The class becomes an
    /// object only so that it can serve as NetworkCall's IUnauthorizedCallback through the private
    /// Instance field.
    /// </summary>
    class TeamsServiceAPI : IUnauthorizedCallback
    {
        /// <summary>
        /// Receives the last-resort signal: OnUnauthorized calls OnCriticalAuthError on it whenever
        /// signing in again fails. It is dereferenced there directly, so it has to be assigned
        /// before any request can come back unauthorized.
        /// </summary>
        public static ICallbackCriticalAuthError refCallbackCriticalAuthError = null;
        /// <summary>
        /// Private so that the static Instance field is the one place an object is built. The
        /// constructor replaces whatever UnauthorizedCallback NetworkCall held with this object.
        /// </summary>
        private TeamsServiceAPI()
        {
            NetworkCall.Instance.UnauthorizedCallback = this;
        }

        #region Class Variables
        /// <summary>
        /// Built by the static field initializer, which runs when the type is initialized, before
        /// the path fields here are first read. Its construction is what installs the unauthorized
        /// handler on NetworkCall.
        /// </summary>
        private static TeamsServiceAPI Instance = new TeamsServiceAPI();
        /// <summary>
        /// Each endpoint path is appended to one of the Constants base addresses (API_BASE,
        /// API_BASE2 or API_BASE3), chosen per method rather than per path. The login paths use
        /// API_BASE.
        /// </summary>
        private static String API_LOGIN = "login";
        private static String API_LOGOUT = "logout";
        /// <summary>
        /// Used by LoginWithGooglePassword, both for an explicit sign-in and for the silent
        /// re-login in OnUnauthorized.
        /// </summary>
        private static String API_OAUTH_GOOGLE_PASSWORD = "oauth/google/password";
        private static String API_OAUTH_GOOGLE = "oauth/google";
        /// <summary>
        /// Organization paths are all joined with API_BASE.
        /// </summary>
        private static String API_ORG_USERS_ADD = "organizations/users/add";
        private static String API_ORG_USERS_REMOVE = "organizations/users/remove";
        private static String API_ORG_GET = "organizations";
        private static String API_ORG_LEAVE = "organizations/leave";
        private static String API_ORG_GET_USERS = "organizations/users";
        private static String API_ORG_STORE = "organizations/store";
        private static String API_ORG_UPDATE_LOGO = "organizations/update/logo";
        private static String API_ORG_UPDATE_NAME = "organizations/update/name";
        private static String API_ORG_UPDATE_ROLE = "organizations/user/role";
        /// <summary>
        /// Custom record-type paths are joined with API_BASE2.
        /// </summary>
        private static String API_CUSTOMTYPE_CREATE = "passwords/types/new";
        /// <summary>
        /// Ends in a slash because GetCustomTypeDetail appends the numeric id directly, so id 7
        /// gives "passwords/types/7".
        /// </summary>
        private static String API_CUSTOMTYPE_GETTYPE = "passwords/types/";
        /// <summary>
        /// DeleteCustomType appends the type id, so 7 gives "passwords/types/delete/7".
        /// </summary>
        private static String API_CUSTOMTYPE_DELETETYPE = "passwords/types/delete/";
        private static String API_CUSTOMTYPE_EDITTYPE = "passwords/types/edit";
        /// <summary>
        /// Record paths are split between API_BASE2 (create, whole-record update, attachments,
        /// delete, get) and API_BASE (teams, editors, tags, field updates, listings).
        /// </summary>
        private static String API_RECORD_CREATE = "passwords/create";
        private static String API_RECORD_ATTACHMENT = "passwords/attachments";
        private static String API_RECORD_DELETE = "passwords/delete";
        private static String API_RECORD_GET = "passwords/record";
        private static String API_RECORD_UPDATE_PERMISSIONS = "passwords/update/editors";
        /// <summary>
        /// Field-level update used by UpdateRecordDetails, distinct from API_RECORD_UPDATE2, which
        /// UpdateRecord uses for the whole record.
        /// </summary>
        private static String API_RECORD_UPDATE = "passwords/update/detail/field";
        private static String API_RECORD_TAG_UPDATE = "passwords/update/tags";
        private static String API_RECORD_TEAMS = "passwords/update/teams";
        /// <summary>
        /// Shared by UpdateRecordUserIcon and UpdateRecordUserIconOnDuplicate, which send multipart
        /// forms, and by UpdateRecordCDNIcon, which sends JSON.
        /// </summary>
        private static String API_RECORD_FIELD_UPDATE = "passwords/update/field";
        private static String API_RECORDS_ORG_ = "passwords/organization";
        /// <summary>
        /// GetAttachmentFile appends the attachment Id, so attachment 31 gives "passwords/file/31".
        /// </summary>
        private static String API_RECORD_ATTACHMENT_GET = "passwords/file/";
        /// <summary>
        /// GetRecordsBySyvaRa appends the team id, so team 12 gives "passwords/team/12".
        /// </summary>
        private static String API_RECORDS_TEAM = "passwords/team/";
        private static String API_RECORDS_USER = "passwords/user";
        /// <summary>
        /// GetActivityByRecord appends the record id, so record 4 gives "activity/record/4".
        /// </summary>
        private static String API_RECORD_ACTIVITY = "activity/record/";
        private static String API_RECORD_TYPES = "passwords/types/all";
        private static String API_RECORD_MOVETO_ORG = "passwords/to/organization";
        private static String API_RECORDS_ORG_FULL = "passwords/organization/full";
        private static String API_RECORDS_USER_FULL = "passwords/user/full";
        private static String API_RECORDS_COMMENT_NEW = "passwords/comments/new";
        private static String API_RECORDS_FAVORITE_CREATE = "passwords/favorite/create";
        private static String API_RECORDS_FAVORITE_DELETE = "passwords/favorite/delete";
        private static String API_RECORDS_FAVORITES = "passwords/favorites";
        private static String API_RECORDS_ONETIME_CREATE = "passwords/onetime/create";

        /// <summary>
        /// Whole-record update target of UpdateRecord, joined with API_BASE2.
        /// </summary>
        private static String API_RECORD_UPDATE2 = "passwords/update";
        /// <summary>
        /// The "records/..." listing paths are joined with API_BASE2 or API_BASE3, depending on the
        /// method and on Utils.IsSelfHosted.
        /// </summary>
        private static String API_RECORDS_ALL = "records/all";
        private static String API_RECORDS_BY_USER = "records/user";
        private static String API_RECORDS_SHARED = "records/shared";
        private static String API_RECORDS_MULTISHARE = "passwords/share";

        /// <summary>
        /// Search goes to API_BASE3, with its query sent as parameters rather than a body.
        /// </summary>
        private static String API_RECORDS_SEARCH = "records/search";


        /// <summary>
        /// Shared by AddUsersToTeam (API_BASE2, one team with many members) and AddUserToTeams
        /// (API_BASE, one user with many teams), which send differently shaped bodies to it.
        /// </summary>
        private static String API_TEAM_USER_ADD = "teams/users/add";
        private static String API_TEAM_CREATE = "teams/create";
        /// <summary>
        /// DeleteTeam appends the team id, so 12 gives "teams/delete/12".
        /// </summary>
        private static String API_TEAM_DELETE = "teams/delete/";
        /// <summary>
        /// GetTeamDetails appends the team id, so 12 gives "teams/12".
        /// </summary>
        private static String API_TEAM_GET = "teams/";
        private static String API_TEAM_USER_REMOVE = "teams/users/remove";
        private static String API_TEAM_UPDATE = "teams/update";
        private static String API_TEAM_USER_ROLE = "teams/users/role";
        private static String API_TEAM_USER_ALL = "teams/users/all";
        /// <summary>
        /// User paths are joined with API_BASE, except the invitation, which InviteUser sends to
        /// API_BASE2.
        /// </summary>
        private static String API_USER_REGISTER = "users/store";
        private static String API_USER_CHANGE_PWD = "users/password/change";
        private static String API_USER_INVITE_DELETE = "users/invite/delete";
        private static String API_USER_INVITE = "users/invite";
        private static String API_USER_RESET_PASSWORD = "users/password/reset";
        private static String API_USER_ASK_RESET_PASSWORD = "users/ask/reset/try";
        private static String API_USER_CHALLENGE_VERIFY = "users/challenge/verify";
        private static String API_USER_GETINFO = "users/getinfo";
        private static String API_USER_NOTIFICATION_ALL = "users/notifications/all";
        private static String API_USER_PROFILE_PIC = "users/profile/update";
        private static String API_USER_PROFILE_CLEAR = "users/profile/clear";
        /// <summary>
        /// A complete request address rather than a path: CallIconFinderApi fills its {0} slot with
        /// the search text through String.Format and sends it without any base address.
        /// </summary>
        private static String API_ICON_FINDER = "https://api.iconfinder.com/v2/icons/search?query={0}&count=10&style=&vector=all&premium=0&minimum_size=128&style=flat&access_token=YOUR_ICONFINDER_ACCESS_TOKEN";
        #endregion

        #region Login and Logout API
        /// <summary>
        /// Call login API
        /// </summary>
        /// <param name="email"></param>
        /// <param name="passwrd"></param>
        /// <returns></returns>
        public static async Task<JObject> Login(string email, string passwrd)
        {
            StringBuilder sb = new StringBuilder();
            using (JsonWriter writer = new JsonTextWriter(new StringWriter(sb)))
            {
                writer.WriteStartObject();
                writer.WritePropertyName("email");
                writer.WriteValue(email);
                writer.WritePropertyName("password");
                writer.WriteValue(passwrd);
                writer.WriteEndObject();
            }
            string content = sb.ToString();

            // PostRequest is awaited and any exception from it reaches the caller. The reply text
            // goes to ParseResponse, so an empty or unreadable reply becomes null.
            string response = await NetworkCall.Instance.PostRequest(Constants.Instance.API_BASE + API_LOGIN, content);
            return ParseResponse(response);
        }

        /// <summary>
        /// Call logout API
        /// </summary>
        /// <returns></returns>
        public static async Task<JObject> Logout()
        {            
            // Logout is a GET with no query parameters (null). Nothing local, such as
            // User.Instance, is cleared here.
            string response = await NetworkCall.Instance.GetRequest(Constants.Instance.API_BASE + API_LOGOUT, null);

            return ParseResponse(response);
        }
        #endregion

        #region Google API
        /// <summary>
        /// Login by google oauth2, either by google authentication that will create a new account via oauth2 google account
        /// </summary>
        /// <param name="googleCode"></param>
        /// <param name="name"></param>
        /// <param name="email"></param>
        /// <param name="userId"></param>
        /// <param name="id_token"></param>
        /// <returns></returns>
        public static async Task<JObject> LoginWithGoogle(string googleCode, string name, string email, string userId, string id_token)
        {
            // Builds {"code":...,"is_mobile":1,"name":...,"email":...,"user_id":...} and adds
            // "id_token" at the end when one is given.
            StringBuilder sb = new StringBuilder();
            using (JsonWriter writer = new JsonTextWriter(new StringWriter(sb)))
            {
                writer.WriteStartObject();
                writer.WritePropertyName("code");
                writer.WriteValue(googleCode);
                writer.WritePropertyName("is_mobile");
                // is_mobile is fixed at the number 1 for every call made through this method.
                writer.WriteValue(1);
                writer.WritePropertyName("name");
                writer.WriteValue(name);
                writer.WritePropertyName("email");
                writer.WriteValue(email);
                writer.WritePropertyName("user_id");
                writer.WriteValue(userId);
                // id_token is optional: it is written only when non-empty, so an empty string
                // leaves the property out instead of sending "id_token":"".
                if( id_token.Length > 0 )                
                {
                    writer.WritePropertyName("id_token");
                    writer.WriteValue(id_token);
                }
                                
                writer.WriteEndObject();
            }
            string content = sb.ToString();

            string response = await NetworkCall.Instance.PostRequest(Constants.Instance.API_BASE + API_OAUTH_GOOGLE, content);

            return ParseResponse(response);
        }

        /// <summary>
        /// Login by google oauth2, by google authentication that will get the users information from the database via his google code from the login
        /// </summary>
        /// <param name="googleCode"></param>
        /// <param name="password"></param>
        /// <param name="bIsLogin"></param>
        /// <returns></returns>
        public static async Task<JObject> LoginWithGooglePassword(string googleCode, string password, bool bIsLogin)
        {
            // Signs in with a Google code plus the app password. OnUnauthorized calls this with
            // the stored code and password and bIsLogin true.
            StringBuilder sb = new StringBuilder();
            using (JsonWriter writer = new JsonTextWriter(new StringWriter(sb)))
            {
                writer.WriteStartObject();
                writer.WritePropertyName("google_code");
                writer.WriteValue(googleCode);
                writer.WritePropertyName("password");
                writer.WriteValue(password);
                writer.WritePropertyName("is_login");
                // is_login is written as a JSON boolean (true or false), not as 1/0 like most
                // flags in this class.
                writer.WriteValue(bIsLogin);

                writer.WriteEndObject();
            }
            string content = sb.ToString();

            string response = await NetworkCall.Instance.PostRequest(Constants.Instance.API_BASE + API_OAUTH_GOOGLE_PASSWORD, content);

            return ParseResponse(response);
        }
        #endregion

        #region Organization API
        /// <summary>
        /// Call Get Organization Details API
        /// </summary>
        /// <returns></returns>
        public static async Task<JObject> GetOrganizationDetails()
        {
            // A plain GET on API_BASE; the organization comes from the signed-in session, since no
            // id is sent.
            string response = await NetworkCall.Instance.GetRequest(Constants.Instance.API_BASE + API_ORG_GET, null);

            return ParseResponse(response);
        }

        /// <summary>
        /// Call Get Organization users API
        /// </summary>
        /// <returns></returns>
        public static async Task<JObject> GetOrganizationUsersList()
        {
            // A plain GET on API_BASE with no parameters; the reply is the parsed JSON as
            // received.
            string response = await NetworkCall.Instance.GetRequest(Constants.Instance.API_BASE + API_ORG_GET_USERS, null);
            
            return ParseResponse(response);
        }

        /// <summary>
        /// Call update org logo API
        /// </summary>
        /// <param name="logoURL"></param>
        /// <returns></returns>
        public static async Task<JObject> UpdateOrgLogo(String logoURL)
        {
            // A multipart form using NetworkCall.Boundary. An empty or null path switches the
            // request from uploading a logo to removing one.
            MultipartFormDataContent form = new MultipartFormDataContent(NetworkCall.Boundary);

            if (!String.IsNullOrEmpty(logoURL))
            {
                // The whole file is read into memory, so a missing or unreadable file throws from
                // File.ReadAllBytes before any request is sent. The part is named new_logo and
                // carries only the bare file name, so a path ending in logo.png is sent as
                // logo.png.
                var fileContent = new ByteArrayContent(System.IO.File.ReadAllBytes(logoURL));
                form.Add(fileContent, "new_logo", System.IO.Path.GetFileName(logoURL));
            }
            else
            {
                // Without a file, a remove_logo part with the text "true" is sent and no file
                // part.
                form.Add(new StringContent("true"), "remove_logo");
            }

            // Sent with PostRequestMultipart instead of PostRequest because the body is a form,
            // not JSON.
            string response = await NetworkCall.Instance.PostRequestMultipart(Constants.Instance.API_BASE + API_ORG_UPDATE_LOGO, form);
            
            return ParseResponse(response);
        }

        /// <summary>
        /// Call remove organization member API
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public static async Task<JObject> RemoveOrgMember(int userId)
        {
            // The body is just {"user_id":n}; no organization id is sent, so the target
            // organization is left to the server side of the session.
            StringBuilder sb = new StringBuilder();
            using (JsonWriter writer = new JsonTextWriter(new StringWriter(sb)))
            {
                writer.WriteStartObject();
                writer.WritePropertyName("user_id");
                writer.WriteValue(userId);
                writer.WriteEndObject();
            }
            string content = sb.ToString();

            string response = await NetworkCall.Instance.PostRequest(Constants.Instance.API_BASE + API_ORG_USERS_REMOVE, content);

            return ParseResponse(response);
        }

        /// <summary>
        /// Call update organization name API
        /// </summary>
        /// <param name="newName"></param>
        /// <returns></returns>
        public static async Task<JObject> UpdateOrgName(string newName)
        {
            // The body is {"new_name":...}; as with RemoveOrgMember, no organization id is
            // included.
            StringBuilder sb = new StringBuilder();
            using (JsonWriter writer = new JsonTextWriter(new StringWriter(sb)))
            {
                writer.WriteStartObject();
                writer.WritePropertyName("new_name");
                writer.WriteValue(newName);
                writer.WriteEndObject();
            }
            string content = sb.ToString();

            string response = await NetworkCall.Instance.PostRequest(Constants.Instance.API_BASE + API_ORG_UPDATE_NAME, content);

            return ParseResponse(response);
        }

        /// <summary>
        /// Call update user role in org API 
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="userId"></param>
        /// <param name="role"></param>
        /// <returns></returns>
        public static async Task<JObject> UpdateOrgUserRole(int orgId, int userId, int role)
        {
            StringBuilder sb = new StringBuilder();
            using (JsonWriter writer = new JsonTextWriter(new StringWriter(sb)))
            {
                writer.WriteStartObject();
                writer.WritePropertyName("organization_id");
                writer.WriteValue(orgId);
                writer.WritePropertyName("user_id");
                writer.WriteValue(userId);
                writer.WritePropertyName("value");
                // The role is sent as a string, so role 2 becomes "value":"2", whereas
                // UpdateUserTeamRole sends its role as a number.
                writer.WriteValue(role.ToString());
                writer.WriteEndObject();
            }
            string content = sb.ToString();

            string response = await NetworkCall.Instance.PostRequest(Constants.Instance.API_BASE + API_ORG_UPDATE_ROLE, content);

            return ParseResponse(response);
        }
        #endregion

        #region Record Type API
        /// <summary>
        /// Call create custom record type API
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static async Task<JObject> CreateCustomType(RecordType type)
        {
            // Builds {"name":...,"fields":[...],"shared":n} from the RecordType and posts it to
            // API_BASE2.
            StringBuilder sb = new StringBuilder();
            using (JsonWriter writer = new JsonTextWriter(new StringWriter(sb)))
            {
                writer.WriteStartObject();
                writer.WritePropertyName("name");
                writer.WriteValue(type.Name);
                writer.WritePropertyName("fields");
                writer.WriteStartArray();
                // Writes one object per entry in TypeFields order. Each object carries the field's
                // own Index value, not its position in the list.
                foreach (RecordTypeField field in type.TypeFields)
                {
                    writer.WriteStartObject();
                    writer.WritePropertyName("index");
                    writer.WriteValue(field.Index);
                    writer.WritePropertyName("label");
                    writer.WriteValue(field.Label);
                    writer.WritePropertyName("name");
                    // name is written as an empty string for every field; only index, label and
                    // type carry the field's data.
                    writer.WriteValue("");
                    writer.WritePropertyName("type");
                    writer.WriteValue(field.Type);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                writer.WritePropertyName("shared");
                // Convert.ToUInt16 turns the flag into a number, so a boolean true is sent as 1
                // and false as 0.
                writer.WriteValue(Convert.ToUInt16(type.Shared));
            }
            string content = sb.ToString();
            string response = await NetworkCall.Instance.PostRequest(Constants.Instance.API_BASE2 + API_CUSTOMTYPE_CREATE, content);

            return ParseResponse(response);
        }

        /// <summary>
        /// Fetches one record type with a GET whose id travels in the path (id 7 gives
        /// "passwords/types/7") and whose query parameters are null.
        /// </summary>
        public static async Task<JObject> GetCustomTypeDetail(int id)
        {
            StringBuilder sb = new StringBuilder();            
            using (JsonWriter writer = new JsonTextWriter(new StringWriter(sb)))
            {
                writer.WriteStartObject();
                writer.WritePropertyName("id");
                writer.WriteValue(id);
                writer.WriteEndObject();
            }
            string content = sb.ToString();
            string response = await NetworkCall.Instance.GetRequest(Constants.Instance.API_BASE2 + API_CUSTOMTYPE_GETTYPE + id, null);

            return ParseResponse(response);
        }

        /// <summary>
        /// Same body as CreateCustomType with type_id first, naming the type being edited. The full
        /// field list is sent, not only the changed entries.
        /// </summary>
        public static async Task<JObject> EditCustomType(RecordType type)
        {
            StringBuilder sb = new StringBuilder();
            using (JsonWriter writer = new JsonTextWriter(new StringWriter(sb)))
            {
                writer.WriteStartObject();
                writer.WritePropertyName("type_id");
                writer.WriteValue(type.Id);
                writer.WritePropertyName("name");
                writer.WriteValue(type.Name);
                writer.WritePropertyName("fields");
                writer.WriteStartArray();
                foreach (RecordTypeField field in type.TypeFields)
                {
                    writer.WriteStartObject();
                    writer.WritePropertyName("index");
                    writer.WriteValue(field.Index);
                    writer.WritePropertyName("label");
                    writer.WriteValue(field.Label);
                    writer.WritePropertyName("name");
                    writer.WriteValue("");
                    writer.WritePropertyName("type");
                    writer.WriteValue(field.Type);

                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                writer.WritePropertyName("shared");
                writer.WriteValue(Convert.ToUInt16(type.Shared));
            }
            string content = sb.ToString();
            string response = await NetworkCall.Instance.PostRequest(Constants.Instance.API_BASE2 + API_CUSTOMTYPE_EDITTYPE, content);

            return ParseResponse(response);
        }

        /// <summary>
        /// The type id travels in the path, so 7 gives "passwords/types/delete/7", and the POST
        /// body is an empty string.
        /// </summary>
        public static async Task<JObject> DeleteCustomType(int type_Id)
        {
            string response = await NetworkCall.Instance.PostRequest(Constants.Instance.API_BASE2 + API_CUSTOMTYPE_DELETETYPE+ type_Id, "");

            return ParseResponse(response);
        }
        #endregion

        #region Record SyvaRa API
        /// <summary>
        /// Serializes a whole new record into one JSON body for API_BASE2. type_id comes from the
        /// parameter, not from newRecord.
        /// </summary>
        public static async Task<JObject> CreateRecord(int type_id, Record newRecord)
        {
            StringBuilder sb = new StringBuilder();
            using (JsonWriter writer = new JsonTextWriter(new StringWriter(sb)))
            {
                writer.WriteStartObject();
                writer.WritePropertyName("type_id");
                writer.WriteValue(type_id);
                writer.WritePropertyName("description");
                writer.WriteValue(newRecord.Description);
                writer.WritePropertyName("favorite");
                // The favorite flag is sent as the number 1 or 0.
                writer.WriteValue(newRecord.IsFavorite ? 1 : 0);
                writer.WritePropertyName("field");
                writer.WriteStartArray();
                // Every field goes out without a pk, because none exist on the server yet. mask
                // follows the same 1/0 conversion as the type's shared flag.
                foreach (RecordField field in newRecord.Fields)
                {
                    writer.WriteStartObject();
                    writer.WritePropertyName("type");
                    writer.WriteValue(field.Type);
                    writer.WritePropertyName("label");
                    writer.WriteValue(field.Label);
                    writer.WritePropertyName("value");
                    writer.WriteValue(field.Value);
                    writer.WritePropertyName("mask");
                    writer.WriteValue(Convert.ToUInt16(field.IsMask));
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                writer.WritePropertyName("note");
                writer.WriteValue(newRecord.Note);
                writer.WritePropertyName("remind_at");
                writer.WriteValue(newRecord.RemindDate);
                
                writer.WritePropertyName("teams");
                // Only teams marked IsEditor are listed, by id, so teams 3 (editor) and 4 (not)
                // give [3]. Both branches write an array, so with no teams, or none marked, the
                // body has "teams":[].
                if (newRecord.Teams.Count > 0)
                {
                    writer.WriteStartArray();
                    foreach (EditorTeam team in newRecord.Teams)
                    {
                        if (team.IsEditor)
                            writer.WriteValue(team.Id);
                    }
                    writer.WriteEndArray();
                }
                else
                {
                    writer.WriteStartArray();
                    writer.WriteEndArray();
                }
                writer.WritePropertyName("editors");
                // Members follow the same rule and are written under "editors". Unlike
                // UpdateRecord, the signed-in user is not appended here.
                if (newRecord.Members.Count > 0)
                {
                    writer.WriteStartArray();
                    foreach (EditorMember mem in newRecord.Members)
                    {
                        if (mem.IsEditor==true)
                            writer.WriteValue(mem.Id);
                    }
                    writer.WriteEndArray();
                }
                else
                {
                    writer.WriteStartArray();
                    writer.WriteEndArray();
                }

                writer.WritePropertyName("tags");
                // Tags go out as one comma-separated string, not as an array like the one
                // UpdateRecordTags sends.
                writer.WriteValue(newRecord.GetTagsAsCommaSeparatedString());

                writer.WriteEndObject();
            }
            string content = sb.ToString();

            string response = await NetworkCall.Instance.PostRequest(Constants.Instance.API_BASE2 + API_RECORD_CREATE, content);

            return ParseResponse(response);
        }

        /// <summary>
        /// Sends the full record to API_BASE2. Its fields are split by Id into existing, new and
        /// removed sets, so all three travel in a single request.
        /// </summary>
        internal static async Task<JObject> UpdateRecord(Record currentRecord, List<RecordField> deletedFields)
        {
            StringBuilder sb = new StringBuilder();
            using (JsonWriter writer = new JsonTextWriter(new StringWriter(sb)))
            {
                writer.WriteStartObject();

                writer.WritePropertyName("record_id");
                writer.WriteValue(currentRecord.Id);

                writer.WritePropertyName("type_id");
                writer.WriteValue(currentRecord.TypeId);

                writer.WritePropertyName("description");
                writer.WriteValue(currentRecord.Description);

                writer.WritePropertyName("favorite");
                writer.WriteValue(currentRecord.IsFavorite ? 1 : 0);

                writer.WritePropertyName("field");
                writer.WriteStartArray();
                // Fields with a positive Id already exist on the server and are sent with that Id
                // as pk.
                foreach (RecordField field in currentRecord.Fields)
                {
                    if( field.Id > 0 )
                    {
                        writer.WriteStartObject();
                        writer.WritePropertyName("pk");
                        writer.WriteValue(field.Id);
                        writer.WritePropertyName("type");
                        writer.WriteValue(field.Type);
                        writer.WritePropertyName("label");
                        writer.WriteValue(field.Label);
                        writer.WritePropertyName("value");
                        writer.WriteValue(field.Value);
                        writer.WritePropertyName("mask");
                        writer.WriteValue(Convert.ToUInt16(field.IsMask));
                        writer.WriteEndObject();
                    }
                }
                writer.WriteEndArray();
                writer.WritePropertyName("new_fields");
                writer.WriteStartArray();
                // Fields with an Id of zero or below are new and are sent without pk, so the two
                // loops put each field in exactly one of field or new_fields. For example, ids 14,
                // 0 and 15 give field entries for 14 and 15 and one new_fields entry.
                foreach (RecordField field in currentRecord.Fields)
                {
                    if (field.Id <= 0)
                    {
                        writer.WriteStartObject();
                        writer.WritePropertyName("type");
                        writer.WriteValue(field.Type);
                        writer.WritePropertyName("label");
                        writer.WriteValue(field.Label);
                        writer.WritePropertyName("value");
                        writer.WriteValue(field.Value);
                        writer.WritePropertyName("mask");
                        writer.WriteValue(Convert.ToUInt16(field.IsMask));
                        writer.WriteEndObject();
                    }
                }
                writer.WriteEndArray();
                writer.WritePropertyName("delete_fields");
                writer.WriteStartArray();
                // Removed fields are no longer in currentRecord.Fields, so the caller supplies
                // them separately and only their ids are sent. An empty list sends
                // "delete_fields":[].
                foreach( RecordField delField in deletedFields )
                {
                    writer.WriteValue(delField.Id);
                }
                writer.WriteEndArray();
                writer.WritePropertyName("note");
                writer.WriteValue(currentRecord.Note);
                writer.WritePropertyName("remind_at");
                writer.WriteValue(currentRecord.RemindDate);
                writer.WritePropertyName("teams");
                if (currentRecord.Teams.Count > 0)
                {
                    writer.WriteStartArray();
                    // As in CreateRecord, only teams marked IsEditor are listed, and an empty
                    // Teams collection still yields [].
                    foreach (EditorTeam team in currentRecord.Teams)
                    {
                        if( team.IsEditor )
                            writer.WriteValue(team.Id);
                    }
                    writer.WriteEndArray();
                }
                else
                {
                    writer.WriteStartArray();
                    writer.WriteEndArray();
                }

                // Records whether any member is marked as an editor, which decides whether the
                // signed-in user is added to the list.
                bool bEditorExist = false;
                writer.WritePropertyName("editors");
                if (currentRecord.Members.Count > 0)
                {
                    writer.WriteStartArray();
                    foreach (EditorMember mem in currentRecord.Members)
                    {
                        if (mem.IsEditor == true)
                        {
                            bEditorExist = true;
                            writer.WriteValue(mem.Id);
                        }
                    }
                    // When at least one editor is listed, the signed-in user's id is appended
                    // last, so members 5 (editor) and 7 (not) give [5, User.Instance.id]. With no
                    // editor marked, the array stays empty and the user is not added.
                    if (bEditorExist)
                        writer.WriteValue(User.Instance.id);

                    writer.WriteEndArray();
                }
                else
                {
                    writer.WriteStartArray();
                    writer.WriteEndArray();
                }

                writer.WritePropertyName("tags");
                // Tags are again sent as one comma-separated string.
                writer.WriteValue(currentRecord.GetTagsAsCommaSeparatedString());

                writer.WriteEndObject();
            }
            string content = sb.ToString();

            string response = await NetworkCall.Instance.PostRequest(Constants.Instance.API_BASE2 + API_RECORD_UPDATE2, content);

            return ParseResponse(response);
        }

        /// <summary>
        /// Create or update attachment of a record
        /// </summary>
        /// <param name="recordId"></param>
        /// <param name="orgId"></param>
        /// <param name="fileNamePath"></param>
        /// <param name="attachmentId"></param>
        /// <returns></returns>
        public static async Task<JObject> CreateUpdateAttachment(int recordId, int orgId, string fileNamePath, int attachmentId)
        {
            // This form uses its own fixed boundary literal rather than NetworkCall.Boundary,
            // which the other multipart calls use.
            MultipartFormDataContent form = new MultipartFormDataContent("----WebKitFormBoundary7MA4YWxkTrZu0gW");

            // An empty or null path means delete: the form names the attachment and the record and
            // sets delete to "true", with no file part.
            if (String.IsNullOrEmpty(fileNamePath))
            {
                form.Add(new StringContent(Convert.ToString(attachmentId)), "attachment_id");
                form.Add(new StringContent(Convert.ToString(recordId)), "record_id");
                form.Add(new StringContent("true"), "delete");
            }
            else
            {
                // Otherwise a file is uploaded: it is read fully into memory and sent under its
                // bare file name. attachmentId is not sent in this branch.
                var fileContent = new ByteArrayContent(System.IO.File.ReadAllBytes(fileNamePath));
                form.Add(fileContent, "file", System.IO.Path.GetFileName(fileNamePath));
                form.Add(new StringContent(Convert.ToString(recordId)), "record_id");
                // organization_id is present in every upload; a zero orgId is sent as the text
                // "null" rather than left out.
                if (orgId != 0)
                    form.Add(new StringContent(Convert.ToString(orgId)), "organization_id");
                else
                    form.Add(new StringContent("null"), "organization_id");
            }

            string response = await NetworkCall.Instance.PostRequestMultipart(Constants.Instance.API_BASE2 + API_RECORD_ATTACHMENT, form);

            return ParseResponse(response);
        }

        /// <summary>
        /// Call delete multiple records API
        /// </summary>
        /// <param name="recordIds"></param>
        /// <returns></returns>
        public static async Task<JObject> DeleteMultipleRecords(List<int> recordIds)
        {
            // record_id is an array here, so ids 4 and 9 give {"record_id":[4,9]}, and an empty
            // list sends []. DeleteSingleRecord posts a plain number under the same key to the
            // same endpoint.
            StringBuilder sb = new StringBuilder();
            using (JsonWriter writer = new JsonTextWriter(new StringWriter(sb)))
            {
                writer.WriteStartObject();
                writer.WritePropertyName("record_id");
                writer.WriteStartArray();
                foreach (int id in recordIds)
                    writer.WriteValue(id);
                writer.WriteEndArray();
                writer.WriteEndObject();
            }
            string content = sb.ToString();

            string response = await NetworkCall.Instance.PostRequest(Constants.Instance.API_BASE2 + API_RECORD_DELETE, content);

            return ParseResponse(response);
        }

        /// <summary>
        /// Call delete single record API
        /// </summary>
        /// <param name="recordId"></param>
        /// <returns></returns>
        public static async Task<JObject> DeleteSingleRecord(int recordId)
        {
            // Sends {"record_id":n} as a scalar to the path that DeleteMultipleRecords also uses.
            StringBuilder sb = new StringBuilder();
            using (JsonWriter writer = new JsonTextWriter(new StringWriter(sb)))
            {
                writer.WriteStartObject();
                writer.WritePropertyName("record_id");
                writer.WriteValue(recordId);
                writer.WriteEndObject();
            }
            string content = sb.ToString();

            string response = await NetworkCall.Instance.PostRequest(Constants.Instance.API_BASE2 + API_RECORD_DELETE, content);

            return ParseResponse(response);
        }

        /// <summary>
        /// Call get Record API
        /// </summary>
        /// <param name="id"></param>
        /// <param name="bIsOrg"></param>
        /// <returns></returns>
        public static async Task<JObject> GetRecord(int id, bool bIsOrg)
        {
            // The record is fetched with a POST, not a GET, so that id and is_organization travel
            // in the body. is_organization is a JSON boolean.
            StringBuilder sb = new StringBuilder();
            using (JsonWriter writer = new JsonTextWriter(new StringWriter(sb)))
            {
                writer.WriteStartObject();
                writer.WritePropertyName("id");
                writer.WriteValue(id);
                writer.WritePropertyName("is_organization");
                writer.WriteValue(bIsOrg);
                writer.WriteEndObject();
            }
            string content = sb.ToString();

            string response = await NetworkCall.Instance.PostRequest(Constants.Instance.API_BASE2 + API_RECORD_GET, content);

            return ParseResponse(response);
        }

        /// <summary>
        /// Parse JSON string and return JObject
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        private static JObject ParseResponse(string json)
        {
            // Final step shared by almost every call here. An empty reply and malformed JSON both
            // become null, so callers cannot tell the two apart and must treat null as failure.
            // Exceptions other than JsonReaderException are not caught.
            try
            {
                // The length is checked first so that an empty reply returns null directly instead
                // of going through the parser and being logged as an error.
                if (json.Length > 0)
                    return JObject.Parse(json);
                else
                    return null;
            }
            catch (JsonReaderException jsonEx)
            {
                // Only the message is kept in the log; the exception itself does not reach the
                // caller.
                Log.Instance.WriteLine(jsonEx.Message);
                return null;
            }
        }

        /// <summary>
        /// Call update records teams API
        /// </summary>
        /// <param name="recordIds"></param>
        /// <param name="teamsRecordAvailableTo"></param>
        /// <returns></returns>
        public static async Task<JObject> UpdateRecordTeams(List<int> recordIds, List<Team> teamsRecordAvailableTo)
        {
            // Assigns many records to many teams in one call. record_id and value are both id
            // arrays, so records 4 and 9 with teams 2 and 3 give
            // {"record_id":[4,9],"value":[2,3]}. Every team passed in is sent, with no IsEditor
            // filter as in CreateRecord.
            StringBuilder sb = new StringBuilder();
            using (JsonWriter writer = new JsonTextWriter(new StringWriter(sb)))
            {
                writer.WriteStartObject();
                writer.WritePropertyName("record_id");
                writer.WriteStartArray();
                foreach (int recordId in recordIds)
                    writer.WriteValue(recordId);
                writer.WriteEndArray();
                writer.WritePropertyName("value");
                writer.WriteStartArray();
                foreach (Team team in teamsRecordAvailableTo)
                    writer.WriteValue(team.Id);
                writer.WriteEndArray();
                writer.WriteEndObject();
            }
            string content = sb.ToString();

            // Joined with API_BASE, whereas CreateRecord and UpdateRecord use API_BASE2.
            string response = await NetworkCall.Instance.PostRequest(Constants.Instance.API_BASE + API_RECORD_TEAMS, content);
            
            return ParseResponse(response);
        }

        /// <summary>
        /// Call the record update permission API
        /// </summary>
        /// <param name="recordIds"></param>
        /// <param name="recordEditors"></param>
        /// <returns></returns>
        public static async Task<JObject> UpdateRecordPermissions(List<int> recordIds, List<Member> recordEditors)
        {
            // Same shape as UpdateRecordTeams, with member ids under value; an empty editor list
            // sends "value":[].
            StringBuilder sb = new StringBuilder();
            using (JsonWriter writer = new JsonTextWriter(new StringWriter(sb)))
            {
                writer.WriteStartObject();
                writer.WritePropertyName("record_id");
                writer.WriteStartArray();
                foreach (int recordId in recordIds)
                    writer.WriteValue(recordId);
                writer.WriteEndArray();
                writer.WritePropertyName("value");
                writer.WriteStartArray();
                foreach (Member member in recordEditors)
                    writer.WriteValue(member.Id);
                writer.WriteEndArray();
                writer.WriteEndObject();
            }
            string content = sb.ToString();

            string response = await NetworkCall.Instance.PostRequest(Constants.Instance.API_BASE + API_RECORD_UPDATE_PERMISSIONS, content);
            
            return ParseResponse(response);
        }

        /// <summary>
        /// Call update record detail API
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="recordId"></param>
        /// <param name="fields"></param>
        /// <param name="deletedFields"></param>
        /// <returns></returns>
        public static async Task<JObject> UpdateRecordDetails(int orgId, int recordId, ObservableCollection<RecordField> fields, List<RecordField> deletedFields)
        {
            // Field-level counterpart of UpdateRecord on API_BASE. The body carries the
            // organization id, the record id and the three field sets, but none of the record's
            // other properties.
            StringBuilder sb = new StringBuilder();
            using (JsonWriter writer = new JsonTextWriter(new StringWriter(sb)))
            {
                writer.WriteStartObject();
                writer.WritePropertyName("organization_id");
                // A zero orgId becomes JSON null here, not the text "null" that
                // CreateUpdateAttachment and UpdateRecordCDNIcon send.
                if (orgId == 0)
                    writer.WriteNull();
                else
                    writer.WriteValue(orgId);
                writer.WritePropertyName("record_id");
                writer.WriteValue(recordId);
                writer.WritePropertyName("field");
                writer.WriteStartArray();
                foreach (RecordField field in fields)
                {
                    // Same pk rule as UpdateRecord: an Id above zero marks an existing field.
                    if (field.Id > 0)
                    {
                        writer.WriteStartObject();
                        writer.WritePropertyName("pk");
                        writer.WriteValue(field.Id);
                        writer.WritePropertyName("type");
                        writer.WriteValue(field.Type);
                        writer.WritePropertyName("label");
                        writer.WriteValue(field.Label);
                        writer.WritePropertyName("value");
                        writer.WriteValue(field.Value);
                        writer.WritePropertyName("mask");
                        writer.WriteValue(Convert.ToUInt16(field.IsMask));
                        writer.WriteEndObject();
                    }
                }
                writer.WriteEndArray();
                writer.WritePropertyName("new_fields");
                writer.WriteStartArray();
                foreach (RecordField field in fields)
                {
                    // New fields are picked by an Id equal to zero. A field with a negative Id
                    // therefore goes into neither array, whereas UpdateRecord treats any Id of
                    // zero or below as new.
                    if (field.Id == 0)
                    {
                        writer.WriteStartObject();
                        writer.WritePropertyName("type");
                        writer.WriteValue(field.Type);
                        writer.WritePropertyName("label");
                        writer.WriteValue(field.Label);
                        writer.WritePropertyName("value");
                        writer.WriteValue(field.Value);
                        writer.WritePropertyName("mask");
                        writer.WriteValue(Convert.ToUInt16(field.IsMask));
                        writer.WriteEndObject();
                    }
                }
                writer.WriteEndArray();
                // delete_fields is left out entirely when nothing was removed, where UpdateRecord
                // sends an empty array.
                if (deletedFields.Count > 0)
                {
                    writer.WritePropertyName("delete_fields");
                    writer.WriteStartArray();
                    foreach (RecordField deletedField in deletedFields)
                    {
                        writer.WriteValue(deletedField.Id);
                    }
                    writer.WriteEndArray();
                }
                writer.WriteEndObject();
            }
            string content = sb.ToString();

            string response = await NetworkCall.Instance.PostRequest(Constants.Instance.API_BASE + API_RECORD_UPDATE, content);

            return ParseResponse(response);
        }

        /// <summary>
        /// Call Record update tags API
        /// </summary>
        /// <param name="recordId"></param>
        /// <param name="tags"></param>
        /// <returns></returns>
        public static async Task<JObject> UpdateRecordTags(int recordId, ICollection<RecordTag> tags)
        {
            // Sends the tag names as an array under value. Null or empty names are skipped, so
            // names "work", "" and "vpn" send ["work","vpn"].
            StringBuilder sb = new StringBuilder();
            using (JsonWriter writer = new JsonTextWriter(new StringWriter(sb)))
            {
                writer.WriteStartObject();
                writer.WritePropertyName("record_id");
                writer.WriteValue(recordId);
                writer.WritePropertyName("value");
                writer.WriteStartArray();
                foreach (RecordTag tag in tags)
                {
                    if (!String.IsNullOrEmpty(tag.Name))
                        writer.WriteValue(tag.Name);
                }
                writer.WriteEndArray();
                writer.WriteEndObject();
            }
            string content = sb.ToString();

            string response = await NetworkCall.Instance.PostRequest(Constants.Instance.API_BASE + API_RECORD_TAG_UPDATE, content);

            return ParseResponse(response);
        }

        /// <summary>
        /// Call update record user icon
        /// </summary>
        /// <param name="id"></param>
        /// <param name="orgId"></param>
        /// <param name="imageOnly"></param>
        /// <param name="imageFileName"></param>
        /// <param name="fieldName"></param>
        /// <param name="fieldValue"></param>
        /// <returns></returns>
        public static async Task<JObject> UpdateRecordUserIcon(int id, int orgId, bool imageOnly, string imageFileName, string fieldName, string fieldValue)
        {
            // Part names include literal double quotes so that the Content-Disposition header
            // reads name="pk" instead of carrying an unquoted name.
            MultipartFormDataContent form = new MultipartFormDataContent(NetworkCall.Boundary);

            form.Add(new StringContent(Convert.ToString(id)), "\"pk\"");
            // A zero orgId is sent as an empty string part, not as "null".
            if (orgId != 0)
                form.Add(new StringContent(Convert.ToString(orgId)), "\"organization_id\"");
            else
                form.Add(new StringContent(""), "\"organization_id\"");

            // A non-empty image path selects an image upload with image_only set to "true". An
            // empty path turns the call into an update of one named field to a text value.
            if (imageFileName.Length > 0)
            {
                var fileContent = new ByteArrayContent(System.IO.File.ReadAllBytes(imageFileName));
                // The MIME type comes from the Windows registry entry for the file's extension
                // under HKEY_CLASSES_ROOT. For example, ".png" is looked up as
                // "HKEY_CLASSES_ROOT\.png", value "Content Type". An extension with no such value
                // is sent as plain bytes.
                string mimeType = Registry.GetValue("HKEY_CLASSES_ROOT\\" + Path.GetExtension(imageFileName), "Content Type", null) as string ?? "application/octet-stream";
                fileContent.Headers.ContentType = MediaTypeHeaderValue.Parse(mimeType);

                // The file part goes under "image" with the bare file name of the path.
                form.Add(fileContent, "\"image\"", System.IO.Path.GetFileName(imageFileName));
                form.Add(new StringContent("true"), "\"image_only\"");
            }
            else
            {
                // Text branch: fieldName and fieldValue are sent as the name and value parts, and
                // no image part is added.
                form.Add(new StringContent(fieldName), "\"name\"");
                form.Add(new StringContent(fieldValue), "\"value\"");
            }

            // Posted as multipart to the field-update path, which UpdateRecordCDNIcon also uses
            // with a JSON body.
            string response = await NetworkCall.Instance.PostRequestMultipart(Constants.Instance.API_BASE + API_RECORD_FIELD_UPDATE, form);
            
            return ParseResponse(response);
        }

        /// <summary>
        /// Call update record user icon on duplicate record
        /// </summary>
        /// <param name="id"></param>
        /// <param name="orgId"></param>
        /// <param name="iconSource"></param>
        /// <param name="strIconUri"></param>
        /// <returns></returns>
        public static async Task<JObject> UpdateRecordUserIconOnDuplicate(int id, int orgId, ImageSource iconSource, string strIconUri)
        {
            // Works like UpdateRecordUserIcon, but takes the image from an ImageSource already
            // held in memory instead of a file on disk.
            MultipartFormDataContent form = new MultipartFormDataContent(NetworkCall.Boundary);

            form.Add(new StringContent(Convert.ToString(id)), "\"pk\"");
            if (orgId != 0)
                form.Add(new StringContent(Convert.ToString(orgId)), "\"organization_id\"");
            else
                form.Add(new StringContent(""), "\"organization_id\"");

            // The image is always re-encoded as PNG bytes, so it is sent as a PNG file named after
            // strIconUri.
            if (iconSource != null && iconSource is BitmapSource)
            {
                BitmapSource b = iconSource as BitmapSource;
                // A single frame is added to the PNG encoder, so the uploaded bytes hold one
                // image.
                BitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(b));
                byte[] pixels;
                using (MemoryStream stream = new MemoryStream())
                {
                    encoder.Save(stream);
                    // The bytes are copied out of the memory stream before the using block
                    // disposes it.
                    pixels = stream.ToArray();
                }
                var fileContent = new ByteArrayContent(pixels);
                string mimeType = "image/png";
                fileContent.Headers.ContentType = MediaTypeHeaderValue.Parse(mimeType);

                // The part name takes strIconUri's file name with its extension swapped, so
                // "icons/key.jpg" becomes "key.png".
                form.Add(fileContent, "\"image\"", System.IO.Path.ChangeExtension(System.IO.Path.GetFileName(strIconUri), ".png"));
                form.Add(new StringContent("true"), "\"image_only\"");
            }
            else
            {
                // With no bitmap, empty name and value parts are sent and no image part is
                // included.
                form.Add(new StringContent(""), "\"name\"");
                form.Add(new StringContent(""), "\"value\"");
            }

            string response = await NetworkCall.Instance.PostRequestMultipart(Constants.Instance.API_BASE + API_RECORD_FIELD_UPDATE, form);
            
            return ParseResponse(response);
        }
        #endregion

        #region Search API
        /// <summary>
        /// Call search record API with search text
        /// </summary>
        /// <param name="searchText"></param>
        /// <param name="team_id"></param>
        /// <returns></returns>
        public static async Task<JObject> SearchRecord(string searchText, int team_id)
        {
            // Search is a GET on API_BASE3 whose parameters go to NetworkCall in a
            // NameValueCollection. For example, ("vpn", 5) sends query=vpn and team=5.
            NameValueCollection parameters = new NameValueCollection();
            parameters.Add("query", searchText);

            // team is added only for a positive team_id, so 0 or below searches without a team
            // parameter.
            if( team_id > 0 )
            {
                parameters.Add("team", team_id.ToString());
            }

            string response = await NetworkCall.Instance.GetRequest(Constants.Instance.API_BASE3 + API_RECORDS_SEARCH, parameters);

            return ParseResponse(response);
        }
        #endregion

        #region List Records API
        /// <summary>
        /// Call get records by team API
        /// </summary>
        /// <param name="teamId"></param>
        /// <returns></returns>
        public static async Task<JObject> GetRecordsBySyvaRa(int teamId)
        {
            // Self-hosted setups use API_BASE and others use API_BASE3. The team id is appended to
            // the path, so 12 gives "passwords/team/12".
            string api = Utils.IsSelfHosted() ? Constants.Instance.API_BASE + API_RECORDS_TEAM + teamId
                : Constants.Instance.API_BASE3 + API_RECORDS_TEAM + teamId;
            string response = await NetworkCall.Instance.GetRequest(api, null);
            
            return ParseResponse(response);
        }

        /// <summary>
        /// Call get user records API
        /// </summary>
        /// <returns></returns>
        public static async Task<JObject> GetUserRecords()
        {
            // A plain GET on API_BASE with no parameters; ParseResponse gives null for an empty
            // reply.
            string response = await NetworkCall.Instance.GetRequest(Constants.Instance.API_BASE + API_RECORDS_USER, null);
            
            return ParseResponse(response);
        }

        /// <summary>
        /// Call get org records API
        /// </summary>
        /// <returns></returns>
        public static async Task<JObject> GetOrganizationRecords()
        {
            // Organization-wide listing on API_BASE; the "full" variant is fetched by
            // GetAllOrgRecords.
            string response = await NetworkCall.Instance.GetRequest(Constants.Instance.API_BASE + API_RECORDS_ORG_, null);
            
            return ParseResponse(response);
        }
        #endregion

        /// <summary>
        /// Call get activity of a particular record
        /// </summary>
        /// <param name="recordId"></param>
        /// <returns></returns>
        public static async Task<JObject> GetActivityByRecord(int recordId)
        {
            // The record id is appended to the activity path, so 4 gives "activity/record/4".
            string response = await NetworkCall.Instance.GetRequest(Constants.Instance.API_BASE + API_RECORD_ACTIVITY + recordId, null);
            
            return ParseResponse(response);
        }

        /// <summary>
        /// Call get record types API
        /// </summary>
        /// <returns></returns>
        public static async Task<JObject> GetRecordTypes()
        {
            // Same path under two bases: API_BASE when self-hosted, API_BASE2 otherwise.
            string response = "";
            if (Utils.IsSelfHosted())
                response = await NetworkCall.Instance.GetRequest(Constants.Instance.API_BASE + API_RECORD_TYPES, null);
            else
                response = await NetworkCall.Instance.GetRequest(Constants.Instance.API_BASE2 + API_RECORD_TYPES, null);
            
            return ParseResponse(response);
        }

        /// <summary>
        /// Call download file API
        /// </summary>
        /// <param name="Attachment"></param>
        /// <returns></returns>
        public static async Task<bool> GetAttachmentFile(RecordAttachment Attachment)
        {
            // Unlike the other calls, this returns DownloadFile's boolean directly and parses no
            // JSON. The URL ends in the attachment Id, and Attachment.PathFileName is passed as
            // the second argument.
            bool ret = await NetworkCall.Instance.DownloadFile(Constants.Instance.API_BASE + API_RECORD_ATTACHMENT_GET
                + Attachment.Id, Attachment.PathFileName);
            
            return ret;
        }

        #region Team API
        /// <summary>
        /// Call add users to team API
        /// </summary>
        /// <param name="teamId"></param>
        /// <param name="members"></param>
        /// <returns></returns>
        public static async Task<JObject> AddUsersToTeam(int teamId, IList<Member> members)
        {
            // Adds many users to one team by posting
            // {"team_id":n,"members":[{"user_id":...,"is_admin":"1" or "0"}]} to API_BASE2.
            // is_admin is a string, not a number.
            StringBuilder sb = new StringBuilder();
            using (JsonWriter writer = new JsonTextWriter(new StringWriter(sb)))
            {
                writer.WriteStartObject();
                writer.WritePropertyName("team_id");
                writer.WriteValue(teamId);
                writer.WritePropertyName("members");
                writer.WriteStartArray();
                foreach (Member mem in members)
                {
                    writer.WriteStartObject();
                    writer.WritePropertyName("user_id");
                    writer.WriteValue(mem.Id);
                    writer.WritePropertyName("is_admin");
                    writer.WriteValue(mem.IsAdmin ? "1" : "0");
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                writer.WriteEndObject();
            }
            string content = sb.ToString();

            string response = await NetworkCall.Instance.PostRequest(Constants.Instance.API_BASE2 + API_TEAM_USER_ADD, content);
            
            return ParseResponse(response);
        }

        /// <summary>
        /// Call add user to teams API
        /// </summary>
        /// <param name="teams"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public static async Task<JObject> AddUserToTeams(IList<Team> teams, int userId)
        {
            // Adds one user to many teams, using the same path as AddUsersToTeam but joined with
            // API_BASE. team_id is an array, so teams 2 and 3 for user 8 give
            // {"team_id":[2,3],"user_id":8}.
            StringBuilder sb = new StringBuilder();
            using (JsonWriter writer = new JsonTextWriter(new StringWriter(sb)))
            {
                writer.WriteStartObject();
                writer.WritePropertyName("team_id");
                writer.WriteStartArray();
                foreach (Team team in teams)
                    writer.WriteValue(team.Id);
                writer.WriteEndArray();
                writer.WritePropertyName("user_id");
                writer.WriteValue(userId);
                writer.WriteEndObject();
            }
            string content = sb.ToString();

            string response = await NetworkCall.Instance.PostRequest(Constants.Instance.API_BASE + API_TEAM_USER_ADD, content);
            
            return ParseResponse(response);
        }

        /// <summary>
        /// Call remove user from teams API
        /// </summary>
        /// <param name="teams"></param> 
        /// <param name="userId"></param> 
        /// <returns></returns>
        public static async Task<JObject> RemoveUserFromTeams(IList<Team> teams, int userId)
        {
            // Mirror of AddUserToTeams for removal, with the same body shape sent to the removal
            // path.
            StringBuilder sb = new StringBuilder();
            using (JsonWriter writer = new JsonTextWriter(new StringWriter(sb)))
            {
                writer.WriteStartObject();
                writer.WritePropertyName("team_id");
                writer.WriteStartArray();
                foreach (Team team in teams)
                    writer.WriteValue(team.Id);
                writer.WriteEndArray();
                writer.WritePropertyName("user_id");
                writer.WriteValue(userId);
                writer.WriteEndObject();
            }
            string content = sb.ToString();

            string response = await NetworkCall.Instance.PostRequest(Constants.Instance.API_BASE + API_TEAM_USER_REMOVE, content);
            
            return ParseResponse(response);
        }

        /// <summary>
        /// Call create team API
        /// </summary>
        /// <param name="name"></param>
        /// <param name="teamMembers"></param>
        /// <returns></returns>
        public static async Task<JObject> CreateTeam(string name, IList teamMembers)
        {
            // teamMembers is a non-generic IList, so foreach casts each item to Member and an item
            // of another type throws InvalidCastException. Members are sent as plain ids, with no
            // admin flag.
            StringBuilder sb = new StringBuilder();
            using (JsonWriter writer = new JsonTextWriter(new StringWriter(sb)))
            {
                writer.WriteStartObject();
                writer.WritePropertyName("name");
                writer.WriteValue(name);
                writer.WritePropertyName("members");
                writer.WriteStartArray();
                foreach (Member mem in teamMembers)
                    writer.WriteValue(mem.Id);
                writer.WriteEndArray();
                writer.WriteEndObject();
            }
            string content = sb.ToString();

            string response = await NetworkCall.Instance.PostRequest(Constants.Instance.API_BASE2 + API_TEAM_CREATE, content);

            return ParseResponse(response);
        }

        /// <summary>
        /// Call delete team API
        /// </summary>
        /// <param name="teamId"></param>
        /// <returns></returns>
        public static async Task<JObject> DeleteTeam(int teamId)
        {
            // Deletion is a GET with the team id in the path, so 12 gives "teams/delete/12".
            string response = await NetworkCall.Instance.GetRequest(Constants.Instance.API_BASE + API_TEAM_DELETE + teamId, null);
            
            return ParseResponse(response);
        }

        /// <summary>
        /// Call get team details API
        /// </summary>
        /// <param name="teamId"></param>
        /// <returns></returns>
        public static async Task<JObject> GetTeamDetails(int teamId)
        {
            // A GET with the team id in the path and no query parameters.
            string response = await NetworkCall.Instance.GetRequest(Constants.Instance.API_BASE + API_TEAM_GET + teamId, null);
            
            return ParseResponse(response);
        }

        /// <summary>
        /// Call update team name API
        /// </summary>
        /// <param name="teamId"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static async Task<JObject> UpdateTeamName(int teamId, string name)
        {
            // The body is {"name":...,"team_id":n}; only the name changes.
            StringBuilder sb = new StringBuilder();
            using (JsonWriter writer = new JsonTextWriter(new StringWriter(sb)))
            {
                writer.WriteStartObject();
                writer.WritePropertyName("name");
                writer.WriteValue(name);
                writer.WritePropertyName("team_id");
                writer.WriteValue(teamId);
                writer.WriteEndObject();
            }
            string content = sb.ToString();

            string response = await NetworkCall.Instance.PostRequest(Constants.Instance.API_BASE + API_TEAM_UPDATE, content);

            return ParseResponse(response);
        }

        /// <summary>
        /// Call update user team admin role API
        /// </summary>
        /// <param name="teamId"></param>
        /// <param name="userId"></param>
        /// <param name="role"></param>
        /// <returns></returns>
        public static async Task<JObject> UpdateUserTeamRole(int teamId, int userId, int role)
        {
            // The role goes out as a JSON number, unlike UpdateOrgUserRole, which sends a string.
            StringBuilder sb = new StringBuilder();
            using (JsonWriter writer = new JsonTextWriter(new StringWriter(sb)))
            {
                writer.WriteStartObject();
                writer.WritePropertyName("team_id");
                writer.WriteValue(teamId);
                writer.WritePropertyName("user_id");
                writer.WriteValue(userId);
                writer.WritePropertyName("role");
                writer.WriteValue(role);
                writer.WriteEndObject();
            }
            string content = sb.ToString();

            string response = await NetworkCall.Instance.PostRequest(Constants.Instance.API_BASE + API_TEAM_USER_ROLE, content);
            
            return ParseResponse(response);
        }

        /// <summary>
        /// Call get Teams API
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public static async Task<JObject> GetTeams(int userId, int orgId)
        {
            // Teams are fetched with a POST carrying user_id and organization_id. A zero orgId is
            // sent as 0, not as null.
            StringBuilder sb = new StringBuilder();
            using (JsonWriter writer = new JsonTextWriter(new StringWriter(sb)))
            {
                writer.WriteStartObject();
                writer.WritePropertyName("user_id");
                writer.WriteValue(userId);
                writer.WritePropertyName("organization_id");
                writer.WriteValue(orgId);
                writer.WriteEndObject();
            }
            string content = sb.ToString();

            string response = await NetworkCall.Instance.PostRequest(Constants.Instance.API_BASE + API_TEAM_USER_ALL, content);

            return ParseResponse(response);
        }
        #endregion

        #region User API
        /// <summary>
        /// Call newly register user API
        /// </summary>
        /// <param name="name"></param>
        /// <param name="email"></param>
        /// <param name="password"></param>
        /// <param name="googleCode"></param>
        /// <returns></returns>
        public static async Task<JObject> RegisterUser(string name, string email, string password, string googleCode)
        {
            // A null googleCode is written as JSON null, so google_code is present in every
            // registration body.
            StringBuilder sb = new StringBuilder();
            using (JsonWriter writer = new JsonTextWriter(new StringWriter(sb)))
            {
                writer.WriteStartObject();
                writer.WritePropertyName("name");
                writer.WriteValue(name);
                writer.WritePropertyName("email");
                writer.WriteValue(email);
                writer.WritePropertyName("password");
                writer.WriteValue(password);
                writer.WritePropertyName("google_code");
                writer.WriteValue(googleCode);
                writer.WriteEndObject();
            }
            string content = sb.ToString();

            string response = await NetworkCall.Instance.PostRequest(Constants.Instance.API_BASE + API_USER_REGISTER, content);

            return ParseResponse(response);
        }

        /// <summary>
        /// Call delete user invitation API
        /// </summary>
        /// <param name="email"></param>
        /// <returns></returns>
        public static async Task<JObject> DeleteInvite(string email)
        {
            // The invitation is identified by email alone under invite_email.
            StringBuilder sb = new StringBuilder();
            using (JsonWriter writer = new JsonTextWriter(new StringWriter(sb)))
            {
                writer.WriteStartObject();
                writer.WritePropertyName("invite_email");
                writer.WriteValue(email);
                writer.WriteEndObject();
            }
            string content = sb.ToString();

            string response = await NetworkCall.Instance.PostRequest(Constants.Instance.API_BASE + API_USER_INVITE_DELETE, content);
            
            return ParseResponse(response);
        }

        /// <summary>
        /// Call invite user API
        /// </summary>
        /// <param name="email"></param>
        /// <param name="team"></param>
        /// <param name="isOrgAdmin"></param>
        /// <returns></returns>
        public static async Task<JObject> InviteUser(string email, Team team, bool isOrgAdmin, int googleApps=-1)
        {
            // The "teams" property is a single object, not an array, carrying one team's id and
            // its admin flag as "1" or "0"; an invitation without a team sends "teams": null.
            JObject teamJSON = team == null ? null : new JObject(
                new JProperty("id", team.Id),
                new JProperty("is_admin", team.IsAdmin ? "1" : "0"));

            // Built with JObject instead of a JsonTextWriter. google_apps falls back to
            // User.Instance.GoogleApps when googleApps is left at -1; any other value is sent as
            // its string, so 0 gives "0". is_admin here is the organization-level flag, separate
            // from the team's own is_admin.
            string content = (new JObject(
                new JProperty("invite_email", email),
                new JProperty("is_admin", isOrgAdmin ? "1" : "0"),
                new JProperty("google_apps", googleApps == -1 ? User.Instance.GoogleApps : googleApps.ToString()),
                new JProperty("teams", teamJSON)
                )).ToString();

            // Posted to API_BASE2, unlike the other user calls, which use API_BASE.
            string response = await NetworkCall.Instance.PostRequest(Constants.Instance.API_BASE2 + API_USER_INVITE, content);
            
            return ParseResponse(response);
        }

        /// <summary>
        /// Call change password API
        /// </summary>
        /// <param name="current"></param>
        /// <param name="newPassword"></param>
        /// <returns></returns>
        public static async Task<JObject> ChangePassword(string current, string newPassword)
        {
            // The current password travels alongside the new one. User.Instance.Password is not
            // updated here, and OnUnauthorized signs in with whatever that field holds.
            StringBuilder sb = new StringBuilder();
            using (JsonWriter writer = new JsonTextWriter(new StringWriter(sb)))
            {
                writer.WriteStartObject();
                writer.WritePropertyName("current_password");
                writer.WriteValue(current);
                writer.WritePropertyName("password");
                writer.WriteValue(newPassword);
                writer.WriteEndObject();
            }
            string content = sb.ToString();

            string response = await NetworkCall.Instance.PostRequest(Constants.Instance.API_BASE + API_USER_CHANGE_PWD, content);
            
            return ParseResponse(response);
        }

        /// <summary>
        /// Call reset password API
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public static async Task<JObject> ResetPassword(int userId)
        {
            // Identifies the user by numeric id, as opposed to AskResetPassword, which uses an
            // email.
            StringBuilder sb = new StringBuilder();
            using (JsonWriter writer = new JsonTextWriter(new StringWriter(sb)))
            {
                writer.WriteStartObject();
                writer.WritePropertyName("user_id");
                writer.WriteValue(userId);
                writer.WriteEndObject();
            }
            string content = sb.ToString();

            string response = await NetworkCall.Instance.PostRequest(Constants.Instance.API_BASE + API_USER_RESET_PASSWORD, content);
            
            return ParseResponse(response);
        }

        /// <summary>
        /// Call ask reset password API
        /// </summary>
        /// <param name="email"></param>
        /// <returns></returns>
        public static async Task<JObject> AskResetPassword(string email)
        {
            // The body carries only the email address.
            StringBuilder sb = new StringBuilder();
            using (JsonWriter writer = new JsonTextWriter(new StringWriter(sb)))
            {
                writer.WriteStartObject();
                writer.WritePropertyName("email");
                writer.WriteValue(email);
                writer.WriteEndObject();
            }
            string content = sb.ToString();

            string response = await NetworkCall.Instance.PostRequest(Constants.Instance.API_BASE + API_USER_ASK_RESET_PASSWORD, content);
            
            return ParseResponse(response);
        }

        /// <summary>
        /// Call icon finder API
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public static async Task<JObject> CallIconFinderApi(string query)
        {
            // The search text fills the {0} slot through String.Format, as given.
            string URI = String.Format(API_ICON_FINDER, query);
            try
            {
                // WebClient is used directly, so this request does not pass through NetworkCall or
                // its unauthorized callback.
                WebClient client = new WebClient();
                string eventJson = await client.DownloadStringTaskAsync(URI);

                // An empty body gives null, and a non-empty body that ParseResponse cannot read
                // also gives null.
                if (eventJson.Length > 0)
                    return ParseResponse(eventJson);
                else
                    return null;
            }
            catch (WebException)
            {
                // Errors raised as WebException become null; other exception types reach the
                // caller.
                return null;
            }
        }

        /// <summary>
        /// Move the record to Organization Storage
        /// </summary>
        /// <param name="recordId"></param>
        /// <returns></returns>
        internal static async Task<JObject> MoveToOrganisation(int recordId)
        {
            // The body carries only record_id; the target organization is not named.
            StringBuilder sb = new StringBuilder();
            using (JsonWriter writer = new JsonTextWriter(new StringWriter(sb)))
            {
                writer.WriteStartObject();
                writer.WritePropertyName("record_id");
                writer.WriteValue(recordId);
                writer.WriteEndObject();
            }
            string content = sb.ToString();

            string response = await NetworkCall.Instance.PostRequest(Constants.Instance.API_BASE + API_RECORD_MOVETO_ORG, content);

            return ParseResponse(response);
        }

        /// <summary>
        /// Update the CDN Icon associated with the record
        /// </summary>
        /// <param name="iconUri"></param>
        /// <param name="orgId"></param>
        /// <param name="recordId"></param>
        /// <returns></returns>
        internal static async Task<JObject> UpdateRecordCDNIcon(string iconUri, int orgId, int recordId)
        {
            // JSON form of the image update on the field-update path. pk and organization_id are
            // strings, a zero orgId becomes the text "null", and name is fixed to "image". value
            // carries iconUri instead of uploaded bytes, alongside cdn_image "true".
            StringBuilder sb = new StringBuilder();
            using (JsonWriter writer = new JsonTextWriter(new StringWriter(sb)))
            {
                writer.WriteStartObject();
                writer.WritePropertyName("pk");
                writer.WriteValue(recordId.ToString());
                writer.WritePropertyName("organization_id");
                writer.WriteValue(orgId == 0 ? "null" : orgId.ToString());
                writer.WritePropertyName("value");
                writer.WriteValue(iconUri);
                writer.WritePropertyName("name");
                writer.WriteValue("image");
                writer.WritePropertyName("cdn_image");
                writer.WriteValue("true");
                writer.WriteEndObject();
            }
            string content = sb.ToString();

            string response = await NetworkCall.Instance.PostRequest(Constants.Instance.API_BASE + API_RECORD_FIELD_UPDATE, content);

            return ParseResponse(response);
        }

        /// <summary>
        /// Called when a request comes back unauthorized. It signs in again with the stored
        /// credentials. Users with a stored Google code take the Google-password path, and everyone
        /// else takes the plain email/password login. A reply counts as a failure when it is null,
        /// has no values, or has no "user" member. Returns whether signing in again succeeded.
        /// </summary>
        public async Task<bool> OnUnauthorized()
        {
            JObject json = null;
            // A stored, non-empty Google code selects LoginWithGooglePassword with is_login true;
            // a null or empty code falls back to Login with the stored email.
            if (User.Instance.googleCode != null && User.Instance.googleCode.Length > 0)
            {
                json = await LoginWithGooglePassword(User.Instance.googleCode, User.Instance.Password, true);
            }
            else
                json = await Login(User.Instance.email, User.Instance.Password);

            // Both login calls return null for an empty or unreadable reply, which counts as
            // failure here in the same way as a reply without a "user" member.
            if (json == null || !json.HasValues || json["user"] == null)
            {
                // The PasswordChanged message appears only when password_changed reads as the
                // exact text "1", as in a reply of {"password_changed":1}. The critical error
                // below fires in either case.
                if( json != null && json["password_changed"] != null && json["password_changed"].ToString() == "1")
                {
                    App.ShowMessage("PasswordChanged", false);
                }

                // Reached on every failure path, so the handler stored in
                // refCallbackCriticalAuthError decides what the app does next.
                refCallbackCriticalAuthError.OnCriticalAuthError();
                return false;
            }
            // On success the reply's contents are not stored here; only true is returned.
            return true;
        }
        #endregion

        /// <summary>
        /// Call get all organizations record API
        /// </summary>
        /// <returns>records</returns>
        public static async Task<JObject> GetAllOrgRecords()
        {
            // Full organization listing on API_BASE, as opposed to the shorter listing that
            // GetOrganizationRecords fetches.
            string response = await NetworkCall.Instance.GetRequest(Constants.Instance.API_BASE + API_RECORDS_ORG_FULL, null);

            return ParseResponse(response);
        }

        /// <summary>
        /// Call get all user records API
        /// </summary>
        /// <returns>records</returns>
        public static async Task<JObject> GetAllUserRecords()
        {
            // Full listing of the user's own records on API_BASE.
            string response = await NetworkCall.Instance.GetRequest(Constants.Instance.API_BASE + API_RECORDS_USER_FULL, null);

            return ParseResponse(response);
        }

        /// <summary>
        /// Call verify 2FA Code API
        /// </summary>
        /// <returns>Login JSON response</returns>
        internal static async Task<JObject> Verify2FCode(string challengeToken, int digitCode, bool isTrustSignature)
        {
            // digit_code goes out as a JSON number and trust_signature as "1" or "0". The parsed
            // reply is handed back as it is.
            StringBuilder sb = new StringBuilder();
            using (JsonWriter writer = new JsonTextWriter(new StringWriter(sb)))
            {
                writer.WriteStartObject();
                writer.WritePropertyName("challenge_token");
                writer.WriteValue(challengeToken);
                writer.WritePropertyName("digit_code");
                writer.WriteValue(digitCode);
                writer.WritePropertyName("trust_signature");
                writer.WriteValue(isTrustSignature ? "1" : "0");
                writer.WriteEndObject();
            }
            string content = sb.ToString();

            string response = await NetworkCall.Instance.PostRequest(Constants.Instance.API_BASE + API_USER_CHALLENGE_VERIFY, content);
            return ParseResponse(response);
        }

        /// <summary>
        /// Call get information of logged in user
        /// </summary>
        /// <returns></returns>
        internal static async Task<JObject> GetInfo()
        {
            // A GET on API_BASE with no parameters for the signed-in user's details.
            string response = await NetworkCall.Instance.GetRequest(Constants.Instance.API_BASE + API_USER_GETINFO, null);
            return ParseResponse(response);
        }

        /// <summary>
        /// Call add new comment to a record
        /// </summary>
        /// <param name="recordId"></param>
        /// <param name="replyTo"></param>
        /// <param name="comment"></param>
        /// <param name="usersToNotify"></param>
        /// <param name="teamsToNotify"></param>
        /// <returns></returns>
        internal static async Task<JObject> AddNewComment(int recordId, int replyTo, string comment, List<Member> usersToNotify, List<Team> teamsToNotify)
        {
            // notify_to and tagged_teams are id arrays, and empty lists send []. replyTo and the
            // comment text are sent as given.
            StringBuilder sb = new StringBuilder();
            using (JsonWriter writer = new JsonTextWriter(new StringWriter(sb)))
            {
                writer.WriteStartObject();
                writer.WritePropertyName("record_id");
                writer.WriteValue(recordId);
                writer.WritePropertyName("reply_to");
                writer.WriteValue(replyTo);
                writer.WritePropertyName("comment");
                writer.WriteValue(comment);
                writer.WritePropertyName("notify_to");
                writer.WriteStartArray();
                foreach (Member member in usersToNotify)
                    writer.WriteValue(member.Id);
                writer.WriteEndArray();
                writer.WritePropertyName("tagged_teams");
                writer.WriteStartArray();
                foreach (Team team in teamsToNotify)
                    writer.WriteValue(team.Id);
                writer.WriteEndArray();
                writer.WriteEndObject();
            }
            string content = sb.ToString();

            string response = await NetworkCall.Instance.PostRequest(Constants.Instance.API_BASE + API_RECORDS_COMMENT_NEW, content);

            // An empty reply returns null before ParseResponse is called, which is the same result
            // ParseResponse itself would give.
            if (response.Length > 0)            
                return ParseResponse(response);
            else
                return null;
        }

        /// <summary>
        /// Get all notifications types, users and its metadata for logged in user
        /// </summary>
        /// <returns>JSON of all notifications</returns>
        internal static async Task<JObject> GetAllNotifications()
        {
            // A GET on API_BASE with no parameters.
            string response = await NetworkCall.Instance.GetRequest(Constants.Instance.API_BASE + API_USER_NOTIFICATION_ALL, null);
            return ParseResponse(response);
        }

        /// <summary>
        /// Add or remove record from user's favorites
        /// </summary>
        /// <param name="recordId"></param>
        /// <param name="bMakeFavorite"></param>
        /// <returns></returns>
        internal static async Task<JObject> MakeFavorite(int recordId, bool bMakeFavorite)
        {
            // The flag picks the path (create or delete) and is also repeated in the body as 1 or
            // 0. For example, (4, false) posts {"record_id":4,"favorite":0} to the delete path.
            StringBuilder sb = new StringBuilder();
            using (JsonWriter writer = new JsonTextWriter(new StringWriter(sb)))
            {
                writer.WriteStartObject();
                writer.WritePropertyName("record_id");
                writer.WriteValue(recordId);
                writer.WritePropertyName("favorite");
                writer.WriteValue(bMakeFavorite ? 1 : 0);
                writer.WriteEndObject();
            }
            string content = sb.ToString();
            string apiCallURL = bMakeFavorite ? API_RECORDS_FAVORITE_CREATE : API_RECORDS_FAVORITE_DELETE;
            string response = await NetworkCall.Instance.PostRequest(Constants.Instance.API_BASE + apiCallURL, content);

            return ParseResponse(response);
        }

        /// <summary>
        /// Get all records marked as favorite of logged in user
        /// </summary>
        /// <returns></returns>
        public static async Task<JObject> GetFavoriteRecords()
        {
            // The task is held in a variable and awaited on the next line, which gives the same
            // result as awaiting the call directly.
            var task = NetworkCall.Instance.GetRequest(Constants.Instance.API_BASE + API_RECORDS_FAVORITES, null);
            string response = await task;

            return ParseResponse(response);
        }

        /// <summary>
        /// Get all records
        /// </summary>
        /// <returns></returns>
        public static async Task<JObject> GetAllRecords()
        {
            // Self-hosted setups use API_BASE2, others API_BASE3.
            string api = Utils.IsSelfHosted() ? Constants.Instance.API_BASE2 + API_RECORDS_ALL
                : Constants.Instance.API_BASE3 + API_RECORDS_ALL;
            // Timestamps around the request are written to the console. The first one ends its
            // line and the second does not.
            Console.WriteLine("before : " + DateTime.Now);
            var task = NetworkCall.Instance.GetRequest(api, null);
            string response = await task;
            Console.Write("after : " + DateTime.Now);

            return ParseResponse(response);
        }

        public static async Task<JObject> GetAllRecordsByUser()
        {
            // A GET on API_BASE2 with no parameters.
            var task = NetworkCall.Instance.GetRequest(Constants.Instance.API_BASE2 + API_RECORDS_BY_USER, null);
            string response = await task;

            return ParseResponse(response);
        }

        public static async Task<JObject> GetSharedRecords()
        {
            // A GET on API_BASE2 with no parameters for records shared with the user.
            var task = NetworkCall.Instance.GetRequest(Constants.Instance.API_BASE2 + API_RECORDS_SHARED, null);
            string response = await task;

            return ParseResponse(response);
        }

        public static async Task<JObject> MultiShareRecords(ObservableCollection<int> selectedUsers, ObservableCollection<int> selectedTeam, List<int> selectedRecords)
        {
            // JProperty turns each collection into a JSON array, giving
            // {"add":{"record_ids":[1,2],"editors":[5],"teams":[3]}}. Every entry is nested under
            // "add".
            string content = (new JObject(
                new JProperty("add", new JObject(
                                                    new JProperty("record_ids", selectedRecords),
                                                    new JProperty("editors", selectedUsers),
                                                    new JProperty("teams", selectedTeam))
                ))).ToString();

            string response = await NetworkCall.Instance.PostRequest(Constants.Instance.API_BASE2 + API_RECORDS_MULTISHARE, content);

            return ParseResponse(response);
        }

        /// <summary>
        /// Update user's profile icon
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static async Task<JObject> UpdateProfilePic(string fileName)
        {
            // With no file name the form is sent empty, with neither an image nor a user_id part.
            MultipartFormDataContent form = new MultipartFormDataContent(NetworkCall.Boundary);

            if (!String.IsNullOrEmpty(fileName))
            {
                var fileContent = new ByteArrayContent(System.IO.File.ReadAllBytes(fileName));
                form.Add(fileContent, "image", System.IO.Path.GetFileName(fileName));
                // user_id comes from User.Instance, not from a parameter.
                form.Add(new StringContent(User.Instance.id.ToString()), "user_id");
            }

            string response = await NetworkCall.Instance.PostRequestMultipart(Constants.Instance.API_BASE + API_USER_PROFILE_PIC, form);
            return ParseResponse(response);
        }

        /// <summary>
        /// Remove user's profile icon
        /// </summary>
        /// <returns></returns>
        public static async Task<JObject> RemoveProfilePic()
        {
            // The body is {"confirm":1}, with confirm as a number.
            StringBuilder sb = new StringBuilder();
            using (JsonWriter writer = new JsonTextWriter(new StringWriter(sb)))
            {
                writer.WriteStartObject();
                writer.WritePropertyName("confirm");
                writer.WriteValue(1);
                writer.WriteEndObject();
            }
            string content = sb.ToString();

            string response = await NetworkCall.Instance.PostRequest(Constants.Instance.API_BASE + API_USER_PROFILE_CLEAR, content);
            
            return ParseResponse(response);
        }

        /// <summary>
        /// Create a one time share link for a record
        /// </summary>
        /// <param name="recordId"></param>
        /// <param name="emails"></param>
        /// <returns></returns>
        public static async Task<JObject> GenerateOneTimeShareLink(int recordId, List<string> emails)
        {
            // email is an array even for a single address, and an empty list sends [].
            StringBuilder sb = new StringBuilder();
            using (JsonWriter writer = new JsonTextWriter(new StringWriter(sb)))
            {
                writer.WriteStartObject();
                writer.WritePropertyName("record_id");
                writer.WriteValue(recordId);
                writer.WritePropertyName("email");
                writer.WriteStartArray();
                foreach( string email in emails )
                {
                    writer.WriteValue(email);
                }
                writer.WriteEndArray();
                writer.WriteEndObject();
            }
            string content = sb.ToString();

            string response = await NetworkCall.Instance.PostRequest(Constants.Instance.API_BASE + API_RECORDS_ONETIME_CREATE, content);
            return ParseResponse(response);
        }
    }
    #region Interface Methods
    /// <summary>
    /// Implemented by whatever object is stored in TeamsServiceAPI.refCallbackCriticalAuthError.
    /// OnUnauthorized calls it when signing in again fails.
    /// </summary>
    internal interface ICallbackCriticalAuthError
    {
        void OnCriticalAuthError();
    }
    #endregion
}
