using System.Windows.Media.Imaging;

namespace SyvaRa.DataObjects
{
    /// <summary>
    /// A member of the organization or of a team.
    /// </summary>
    public class Member : Item
    {
        public string Email { get; set; }
        public bool IsAdmin { get; set; }
        public bool IsCreator { get; set; }
        public bool IsOrgAdmin { get; set; }
        public int TeamId { get; set; }

        private BitmapImage _profilePic;
        public BitmapImage ProfilePic
        {
            get { return _profilePic; }
            set { Set(ref _profilePic, value, "ProfilePic"); RaisePropertyChanged("ProfilePicAvailable"); }
        }

        public bool ProfilePicAvailable
        {
            get { return ProfilePic != null; }
        }
    }

    /// <summary>
    /// A member as a record shows it: IsEditor marks the members the record is shared with.
    /// </summary>
    public class EditorMember : Member
    {
        private bool _isEditor;
        public bool IsEditor { get { return _isEditor; } set { Set(ref _isEditor, value, "IsEditor"); } }
    }

    /// <summary>
    /// A team as a record shows it: IsEditor marks the teams the record is shared with.
    /// </summary>
    public class EditorTeam : Team
    {
        private bool _isEditor;
        public bool IsEditor { get { return _isEditor; } set { Set(ref _isEditor, value, "IsEditor"); } }
    }

    /// <summary>
    /// A pending invitation to the organization. SyvaRas is the JSON text of the team the
    /// invitation is for ({"id": .., "is_admin": ..}), or empty.
    /// </summary>
    public class Invitee
    {
        public string InviteeEmail { get; set; }
        public string SyvaRas { get; set; }
        public bool IsOrgAdmin { get; set; }
    }
}
