/*
 * Organization and User hold the signed-in session's data. ParseLoginResponse reads a login reply
 * into the user's fields and reports failure through the caller's ErrorObj. On success it fetches
 * the organization details and teams, from the offline copy or the service, and hands them to
 * ParseOrgDetails and JSONParser.ParseTeams. ParseOrgDetails is also called directly, and each
 * successful call replaces Members, Organization.Members and Organization.Invitees with new
 * collections. User.Instance is one shared object, so each parse overwrites the previous state.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SyvaRa.WebServiceAPI;

namespace SyvaRa.DataObjects
{
    /// <summary>
    /// The signed-in user's organization: its members (Member objects), pending invitations and the
    /// reply they were read from.
    /// </summary>
    public class Organization
    {
        public int Id { get; set; }
        public JObject JsonObject { get; set; }
        /// <summary>
        /// Holds the Member objects built by ParseOrgDetails; readers cast them back, as ViewModel
        /// does with Cast&lt;Member&gt;().
        /// </summary>
        public ObservableCollection<object> Members { get; set; } = new ObservableCollection<object>();
        /// <summary>
        /// Null until ParseOrgDetails first reads a non-error reply.
        /// </summary>
        public ObservableCollection<Invitee> Invitees { get; set; }
    }

    /// <summary>
    /// The signed-in user, filled from the login reply, with the organization and teams loaded
    /// after it.
    /// </summary>
    public class User : Observable
    {
        public static User Instance { get; } = new User();

        /// <summary>
        /// These are plain fields, so they raise no PropertyChanged; only OrgName and MyTeams
        /// notify bindings.
        /// </summary>
        public int id;
        public string email = "";
        public string name = "";
        public string Password = "";
        public int OrgId;
        public int PasswordLength;
        public bool PasswordHasNumbers;
        public bool PasswordHasSymbols;
        /// <summary>
        /// AllowPersonalRecords and GoogleApps hold these defaults until a successful login reply
        /// sets them.
        /// </summary>
        public int AllowPersonalRecords = 1;
        public string GoogleApps = "0";

        public string googleCode;
        public string oauthCode;
        public string GoogleAuthCode;
        public string GoogleAccessToken;
        public string GoogleRefreshToken;
        public string GoogleIdToken = "";
        public bool IsMultiFactorForced;
        public string ChallengeToken;

        public JObject LoginJSON;
        public JObject MyTeamsJson;
        public JObject TemplatesJson;

        private string _orgName;
        public string OrgName { get { return _orgName; } set { Set(ref _orgName, value, "OrgName"); } }

        private ObservableCollection<Team> _myTeams = new ObservableCollection<Team>();
        public ObservableCollection<Team> MyTeams { get { return _myTeams; } set { Set(ref _myTeams, value, "MyTeams"); } }

        /// <summary>
        /// Null until ParseOrgDetails first reads a non-error reply.
        /// </summary>
        public ObservableCollection<Member> Members { get; set; }

        public Organization Organization { get; set; } = new Organization();

        /// <summary>
        /// Reads a login reply. A null reply, an error, or a reply without a user sets reply to
        /// Failure; a sign-in code challenge also sets IsMultiFactorForced and keeps its token.
        /// Otherwise the user is filled and the organization and teams are loaded, from the offline
        /// copy when offline with the cache on.
        /// </summary>
        public async Task ParseLoginResponse(ErrorObj reply, JObject json)
        {
            // LoginJSON keeps every reply, failed ones included. IsMultiFactorForced is cleared so
            // that a challenge from an earlier attempt does not carry over.
            LoginJSON = json;
            IsMultiFactorForced = false;
            if (json == null)
            {
                reply.Code = ErrorObj.ErrorCode.Failure;
                reply.Message = "Failed to login. Please try again.";
                return;
            }
            // The challenge is checked before status, so any reply carrying challenge_token counts
            // as a failure, whatever its status.
            if (json["challenge_token"] != null)
            {
                IsMultiFactorForced = true;
                ChallengeToken = json["challenge_token"].ToString();
                reply.Code = ErrorObj.ErrorCode.Failure;
                reply.Message = (string)json["response"] ?? "";
                return;
            }
            if ((string)json["status"] == "error" || json["user"] == null)
            {
                reply.Code = ErrorObj.ErrorCode.Failure;
                // The message falls back from "response" to "message" to the fixed text.
                reply.Message = (string)json["response"] ?? (string)json["message"] ?? "Failed to login. Please try again.";
                return;
            }

            // The reply must carry an organization and these keys. A missing "organization" or
            // numeric key makes the casts throw instead of setting reply to Failure.
            JObject jUser = (JObject)json["user"];
            JObject jOrg = (JObject)json["organization"];
            id = (int)jUser["id"];
            name = (string)jUser["name"];
            email = (string)jUser["email"];
            GoogleApps = (string)jUser["google_apps"] ?? "0";
            OrgId = (int)jOrg["id"];
            OrgName = (string)jOrg["name"];
            PasswordLength = (int)jOrg["password_length"];
            // Any nonzero value counts as true, e.g. 2 gives true.
            PasswordHasNumbers = (int)jOrg["password_numbers"] != 0;
            PasswordHasSymbols = (int)jOrg["password_symbols"] != 0;
            AllowPersonalRecords = (int)jOrg["allow_personal_records"];

            JObject orgDetails;
            if (Utils.IsOfflineMode())
            {
                // Offline, the cached strings are parsed with JObject.Parse, which throws on text
                // that is not a JSON object.
                orgDetails = JObject.Parse(OfflineDataManager.GetOrganizationDetails());
                MyTeamsJson = JObject.Parse(OfflineDataManager.GetTeams());
            }
            else
            {
                orgDetails = await TeamsServiceAPI.GetOrganizationDetails();
                MyTeamsJson = await TeamsServiceAPI.GetTeams(id, OrgId);
            }
            // A null service reply skips the organization and keeps whatever was loaded before.
            if (orgDetails != null)
                ParseOrgDetails(orgDetails);
            MyTeams = JSONParser.ParseTeams(MyTeamsJson);
        }

        /// <summary>
        /// Reads an organization reply: its id and name, its members (also kept in Members) and
        /// its pending invitations.
        /// </summary>
        public void ParseOrgDetails(JObject json)
        {
            // An error reply returns before anything is changed, so the previous organization data
            // stays.
            if ((string)json["status"] == "error")
                return;
            Organization.JsonObject = json;
            Organization.Id = (int)json["organization"]["id"];
            OrgName = (string)json["organization"]["name"];

            var members = new ObservableCollection<Member>();
            foreach (JObject jMember in json["members"])
            {
                // is_admin goes through Convert.ToInt16, so 0 or "0" gives false and 1 or "1"
                // gives true. The same value is used for both IsAdmin and IsOrgAdmin, and TeamId
                // stays 0.
                bool isAdmin = Convert.ToBoolean(Convert.ToInt16(jMember["is_admin"]));
                members.Add(new Member
                {
                    Id = (int)jMember["id"],
                    Name = (string)jMember["name"],
                    Email = (string)jMember["email"],
                    IsCreator = Convert.ToBoolean(Convert.ToInt16(jMember["is_creator"])),
                    IsAdmin = isAdmin,
                    IsOrgAdmin = isAdmin
                });
            }
            // Both properties get new collections holding the same Member objects; neither setter
            // raises PropertyChanged.
            Members = members;
            Organization.Members = new ObservableCollection<object>(members);

            // A missing "teams" entry gives "". An invitee is an admin only when is_admin reads as
            // "1", whether it is sent as the string "1" or the number 1.
            Organization.Invitees = new ObservableCollection<Invitee>(json["invitations"].Select(jInvite => new Invitee
            {
                InviteeEmail = (string)jInvite["email"],
                SyvaRas = (string)jInvite["teams"] ?? "",
                IsOrgAdmin = (string)jInvite["is_admin"] == "1"
            }));
        }
    }
}
