/*
 * Record holds one vault record for the details view. Its editable properties raise change
 * notifications through Observable.Set, while the identity and bookkeeping properties are plain
 * auto-properties. Copy builds an editable copy: scalars and the icon are taken over as they are,
 * the collections are rebuilt with new element objects, and Comments and Creator keep their own
 * instances and are refilled in place. LoadIcon replaces the icon only when StrIconUri parses as
 * an absolute address. GetTagsAsCommaSeparatedString flattens the tag names into one string.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SyvaRa.DataObjects
{
    /// <summary>
    /// A vault record: its typed fields, tags, attachments, comments, and the members and teams it
    /// is shared with. The details view binds to it both ways.
    /// </summary>
    public class Record : Observable
    {
        /// <summary>
        /// Id through GroupChar are plain auto-properties: setting them raises no PropertyChanged,
        /// so bindings to them are not told of later changes.
        /// </summary>
        public int Id { get; set; }
        public int UserId { get; set; }
        public int OrgId { get; set; }
        public int TypeId { get; set; }
        public int LastModifierId { get; set; }
        public int ViewCount { get; set; }
        public int HasAttachment { get; set; }
        public string CreatedDate { get; set; }
        public string UpdatedDate { get; set; }
        public string StrIconUri { get; set; }
        public string TypeName { get; set; }
        public bool HasPermission { get; set; }
        public char GroupChar { get; set; }

        /// <summary>
        /// Description and Note start as "" rather than null. Set does not compare values, so every
        /// assignment raises PropertyChanged, even one with an equal value.
        /// </summary>
        private string _description = "";
        public string Description { get { return _description; } set { Set(ref _description, value, "Description"); } }

        private string _note = "";
        public string Note { get { return _note; } set { Set(ref _note, value, "Note"); } }

        private string _remindDate;
        public string RemindDate { get { return _remindDate; } set { Set(ref _remindDate, value, "RemindDate"); } }

        private bool _isFavorite;
        public bool IsFavorite { get { return _isFavorite; } set { Set(ref _isFavorite, value, "IsFavorite"); } }

        private ImageSource _icon;
        public ImageSource Icon { get { return _icon; } set { Set(ref _icon, value, "Icon"); } }

        /// <summary>
        /// Replacing a whole collection raises PropertyChanged for the property, as Copy does.
        /// Adding to or removing from the existing collection raises only that collection's own
        /// CollectionChanged.
        /// </summary>
        private ObservableCollection<RecordField> _fields = new ObservableCollection<RecordField>();
        public ObservableCollection<RecordField> Fields { get { return _fields; } set { Set(ref _fields, value, "Fields"); } }

        private ObservableCollection<RecordTag> _tags = new ObservableCollection<RecordTag>();
        public ObservableCollection<RecordTag> Tags { get { return _tags; } set { Set(ref _tags, value, "Tags"); } }

        private ObservableCollection<EditorTeam> _teams = new ObservableCollection<EditorTeam>();
        public ObservableCollection<EditorTeam> Teams { get { return _teams; } set { Set(ref _teams, value, "Teams"); } }

        private ObservableCollection<EditorMember> _members = new ObservableCollection<EditorMember>();
        public ObservableCollection<EditorMember> Members { get { return _members; } set { Set(ref _members, value, "Members"); } }

        private ObservableCollection<RecordAttachment> _attachments = new ObservableCollection<RecordAttachment>();
        public ObservableCollection<RecordAttachment> Attachments { get { return _attachments; } set { Set(ref _attachments, value, "Attachments"); } }

        /// <summary>
        /// Comments and Creator are get-only, so they keep the same instance for the record's
        /// lifetime; Copy fills them in place, and views bound to them keep the same object.
        /// </summary>
        public RecordComments Comments { get; } = new RecordComments();

        public Member Creator { get; } = new Member();

        /// <summary>
        /// Makes this record a copy of source, with copies of its fields, tags, members, teams and
        /// attachments, so editing the copy leaves the source as it was.
        /// </summary>
        public Record Copy(Record source)
        {
            Id = source.Id;
            UserId = source.UserId;
            OrgId = source.OrgId;
            TypeId = source.TypeId;
            LastModifierId = source.LastModifierId;
            ViewCount = source.ViewCount;
            HasAttachment = source.HasAttachment;
            CreatedDate = source.CreatedDate;
            UpdatedDate = source.UpdatedDate;
            StrIconUri = source.StrIconUri;
            TypeName = source.TypeName;
            HasPermission = source.HasPermission;
            GroupChar = source.GroupChar;
            Description = source.Description;
            Note = source.Note;
            RemindDate = source.RemindDate;
            IsFavorite = source.IsFavorite;
            // Icon is the same ImageSource object as the source's, not a new one.
            Icon = source.Icon;
            // MemberwiseClone gives each field a new RecordField object with the same values, so
            // editing a field's Value in the copy leaves the source's field as it was.
            Fields = new ObservableCollection<RecordField>(source.Fields.Select(f => f.Copy()));
            Tags = new ObservableCollection<RecordTag>(source.Tags.Select(RecordTag.Copy));
            Teams = new ObservableCollection<EditorTeam>(source.Teams.Select(t =>
            {
                var team = new EditorTeam { IsEditor = t.IsEditor };
                team.Copy(t);
                return team;
            }));
            // Each member becomes a new EditorMember, but ProfilePic is the source member's same
            // bitmap object.
            Members = new ObservableCollection<EditorMember>(source.Members.Select(m => new EditorMember
            {
                Id = m.Id, Name = m.Name, Email = m.Email, IsAdmin = m.IsAdmin, IsCreator = m.IsCreator,
                IsOrgAdmin = m.IsOrgAdmin, TeamId = m.TeamId, ProfilePic = m.ProfilePic, IsEditor = m.IsEditor
            }));
            // New attachment objects mean that setting IsDeleted on the copy leaves the source's
            // attachment unmarked.
            Attachments = new ObservableCollection<RecordAttachment>(source.Attachments.Select(a => new RecordAttachment
            {
                Id = a.Id, Name = a.Name, PathFileName = a.PathFileName, IsDeleted = a.IsDeleted
            }));
            // Clear comes first so that copying into a record that already has comments does not
            // append to them. The comments added are the source's own RecordComment objects, not
            // copies.
            Comments.Clear();
            foreach (var comment in source.Comments)
                Comments.Add(comment);
            // Only Id, Name and ProfilePic of the creator are copied; Creator's Email and flags
            // keep whatever this record had.
            Creator.Id = source.Creator.Id;
            Creator.Name = source.Creator.Name;
            Creator.ProfilePic = source.Creator.ProfilePic;
            // Returning this allows new Record().Copy(source) in one expression.
            return this;
        }

        /// <summary>
        /// Loads Icon from StrIconUri, where the parser left the bundled logo; an address that is
        /// not one keeps the logo.
        /// </summary>
        internal void LoadIcon()
        {
            // A null, empty or relative StrIconUri (e.g. "icons/bank.png") fails TryCreate, and
            // Icon is left as it was.
            if (Uri.TryCreate(StrIconUri, UriKind.Absolute, out Uri uri))
                Icon = new BitmapImage(uri);
        }

        /// <summary>
        /// The names of the non-blank tags, joined by commas, e.g. "bank,home".
        /// </summary>
        public string GetTagsAsCommaSeparatedString()
        {
            // Null, empty and whitespace-only names are skipped and the rest are trimmed, e.g. "
            // bank", "", "home " gives "bank,home".
            return string.Join(",", Tags.Where(t => !string.IsNullOrWhiteSpace(t.Name)).Select(t => t.Name.Trim()));
        }
    }
}
