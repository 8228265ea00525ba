using System.Collections;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SyvaRa.WebServiceAPI;

namespace SyvaRa.DataObjects
{
    /// <summary>
    /// Organization data that several windows load the same way.
    /// </summary>
    public class ViewModel
    {
        public static ViewModel Instance { get; } = new ViewModel();

        /// <summary>
        /// The organization's members, read again from the service (or the offline copy), as a new
        /// collection the caller may change; an ErrorObj when they cannot be had.
        /// </summary>
        public async Task<object> GetOrganizationUsers()
        {
            JObject response;
            if (Utils.IsOfflineMode())
                response = JObject.Parse(OfflineDataManager.GetOrganizationDetails());
            else
                response = await TeamsServiceAPI.GetOrganizationDetails();

            if (response == null || (string)response["status"] == "error")
                return new ErrorObj { Code = ErrorObj.ErrorCode.Failure, Message = response == null ? "Failed to load the organization members" : (string)response["response"] };

            User.Instance.ParseOrgDetails(response);
            return new ObservableCollection<Member>(User.Instance.Organization.Members.Cast<Member>());
        }

        /// <summary>
        /// Creates a team with the selected members, then reloads the user's teams.
        /// </summary>
        public async Task<ErrorObj> AddTeam(IList selectedMembers, string name, int orgId)
        {
            JObject response = await TeamsServiceAPI.CreateTeam(name, selectedMembers);
            if (response == null || (string)response["status"] != "success")
                return new ErrorObj { Code = ErrorObj.ErrorCode.Failure, Message = response == null ? "Failed to create the team" : (string)response["response"] };

            User.Instance.MyTeamsJson = await TeamsServiceAPI.GetTeams(User.Instance.id, orgId);
            User.Instance.MyTeams = JSONParser.ParseTeams(User.Instance.MyTeamsJson);
            return new ErrorObj { Code = ErrorObj.ErrorCode.Success, Message = "" };
        }
    }
}
