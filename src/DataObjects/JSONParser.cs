/*
 * Turns server JSON responses, held as Newtonsoft JObjects, into the app's data objects: record
 * lists, one detailed record, record types, teams, icon images and team details. Parse walks a map
 * of record arrays keyed by group character, builds each Record and sorts it into all, favorite,
 * shared and personal collections that it hands to a callback. ParseSingleRecord fills one Record
 * from the response's record object and from the sibling teams, members and comments entries. In
 * that method the team and member lists must be built before the permission arrays are scanned,
 * because editor flags are set on entries already in those lists. Both record parsers share
 * GetIconURI to resolve icon addresses, and ParseIconUri parses on a worker task while creating
 * its bitmaps through the UI dispatcher.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SyvaRa.DataObjects
{
    /// <summary>
    /// Holds only static methods and keeps no state between calls, so each call works only from the
    /// JObject it is given.
    /// </summary>
    class JSONParser
    {
        /// <summary>
        /// Receives the four collections Parse builds; one Record instance can sit in All, Favorite
        /// and one of My or Shared at the same time.
        /// </summary>
        internal delegate void ValuesDelegate(ObservableCollection<Record> All, ObservableCollection<Record> My, ObservableCollection<Record> Shared, ObservableCollection<Record> Favorite);
        /// <summary>
        /// Builds four fresh collections and invokes callback once at the end, even when JResult is
        /// null, the status is "error" or records has no values, in which case all four collections
        /// are empty.
        /// </summary>
        internal static void Parse(JObject JResult, ValuesDelegate callback)
        {
            ObservableCollection<Record> RecordsAll = new ObservableCollection<Record>();
            ObservableCollection<Record> MyRecords = new ObservableCollection<Record>();
            ObservableCollection<Record> SharedRecords = new ObservableCollection<Record>();
            ObservableCollection<Record> FavoriteRecords = new ObservableCollection<Record>();

            if (JResult != null)
            {
                // Any status other than the exact text "error" is treated as success, and the
                // status key must be present because ToString is called on its token.
                if (JResult["status"].ToString() != "error")
                {
                    if (JResult["records"].HasValues)
                    {
                        // The records token is re-parsed from its text into a JObject, so it must
                        // be a JSON object whose property names are group keys, each holding an
                        // array of record objects.
                        JObject jRecs = JObject.Parse(JResult["records"].ToString());
                        // The property names are copied into a list first, so the loop below walks
                        // a fixed set of keys.
                        List<string> keys = jRecs.Properties().Select(p => p.Name).ToList();
                        foreach (string key in keys)
                        {
                            foreach (JObject jRec in (JArray)jRecs[key])
                            {
                                Record NewRecord = new Record();

                                // The group key is read as a single character, uppercased, and
                                // anything outside A to Z becomes '#': key "b" gives 'B', key "3"
                                // gives '#'.
                                char c = Char.ToUpper(Convert.ToChar(key));
                                NewRecord.GroupChar = (c < 'A' || c > 'Z') ? '#' : c;

                                NewRecord.Id = Convert.ToInt32(jRec["id"].ToString());
                                NewRecord.UserId = Convert.ToInt32(jRec["user_id"].ToString());
                                string strOrgId = jRec["organization_id"].ToString();
                                // An empty organization_id text becomes 0, which later places the
                                // record in My rather than Shared and makes GetIconURI use the
                                // user image folder.
                                NewRecord.OrgId = Convert.ToInt32(strOrgId.Length > 0 ? strOrgId : "0");
                                NewRecord.TypeId = Convert.ToInt32(jRec["type_id"].ToString());
                                // A missing last_modifier_id yields an empty string, which the
                                // next line turns into 0.
                                string uId = (jRec["last_modifier_id"] != null) ? jRec["last_modifier_id"]?.ToString() : "";
                                NewRecord.LastModifierId = Convert.ToInt32(uId.Length == 0 ? "0" : uId);

                                // The icon counts as a CDN icon only when cdnIcon's text is
                                // exactly "1"; a missing key or any other value means false.
                                bool bIsCDNIcon = jRec["cdnIcon"] != null ? (jRec["cdnIcon"].ToString() == "1") : false;
                                // A JSON null image passes null, so GetIconURI returns the bundled
                                // logo address; otherwise the name is resolved against the org id
                                // and CDN flag.
                                string strLogoURI = GetIconURI(jRec["image"].Type == JTokenType.Null ? null : jRec["image"].ToString(), NewRecord.OrgId, bIsCDNIcon);
                                // Icon is always set to the bundled logo bitmap here, whatever
                                // strLogoURI resolved to; the resolved address is kept only in
                                // StrIconUri.
                                NewRecord.Icon = new BitmapImage(new Uri("pack://application:,,,/SyvaRa;component/Resources/images/teams_logo.png"));
                                NewRecord.StrIconUri = strLogoURI;
                                NewRecord.Description = jRec["description"].ToString();
                                NewRecord.Note = (jRec["note"] != null) ? jRec["note"].ToString() : "";
                                // A missing view_count counts as 0.
                                NewRecord.ViewCount = Convert.ToInt32(jRec["view_count"] != null ? jRec["view_count"].ToString() : "0");

                                // Missing timestamps become "0"; present ones are stored as their
                                // raw text with no date reformatting.
                                NewRecord.RemindDate = jRec["remind_at"]?.ToString() ?? "0";
                                NewRecord.CreatedDate = jRec["created_at"]?.ToString() ?? "0";
                                NewRecord.UpdatedDate = jRec["updated_at"]?.ToString() ?? "0";

                                // Fields is emptied before filling, so only the entries from this
                                // JSON object end up in it.
                                NewRecord.Fields.Clear();

                                // flds is checked before details, so when both keys exist only
                                // flds is read; its entries supply just type, label and value.
                                if (jRec["flds"] != null)
                                { // data from recent activity search API has flds as key!
                                    JArray jFields = jRec["flds"] as JArray;
                                    if (jFields != null)
                                        foreach (JObject jField in jFields)
                                        {
                                            RecordField Field = new RecordField();
                                            Field.Type = (string)jField["type"];
                                            Field.Label = (string)jField["label"];
                                            Field.Value = (string)jField["value"];
                                            NewRecord.Fields.Add(Field);
                                        }
                                }
                                else if (jRec["details"] != null)
                                { // every where else details is used as key
                                    JArray jFields = jRec["details"] as JArray;
                                    if (jFields != null)
                                        foreach (JObject jField in jFields)
                                        {
                                            RecordField Field = new RecordField();
                                            Field.Id = (int)jField["id"];
                                            Field.Type = (string)jField["type"];
                                            // details labels are trimmed, while the flds branch
                                            // above stores labels as sent.
                                            Field.Label = ((string)jField["label"]).Trim();
                                            Field.Value = (string)jField["value"];
                                            // is_mask is read as a number and any nonzero value
                                            // becomes true: 1 gives true, 0 gives false.
                                            Field.IsMask = Convert.ToBoolean(Convert.ToInt16(jField["is_mask"]));
                                            Field.CreatedDate = (string)jField["created_at"];
                                            Field.UpdatedDate = (string)jField["updated_at"];
                                            NewRecord.Fields.Add(Field);
                                        }
                                }
                                // Only the tag name is read here, and blank names are kept;
                                // ParseSingleRecord also reads tag ids and dates and skips blank
                                // names.
                                JArray jTags = jRec["tags"] as JArray;
                                if (jTags != null)
                                    foreach (JObject jTag in jTags)
                                    {
                                        RecordTag Tag = new RecordTag();
                                        Tag.Name = (string)jTag["tag"];
                                        NewRecord.Tags.Add(Tag);
                                    }
                                // is_favorite must be present as numeric text; any nonzero value
                                // marks the record as a favorite.
                                NewRecord.IsFavorite = Convert.ToBoolean(Convert.ToInt16(jRec["is_favorite"].ToString()));

                                // has_attachment keeps its integer value and defaults to 0 when
                                // missing.
                                NewRecord.HasAttachment = (jRec["has_attachment"] != null) ? Convert.ToInt32(jRec["has_attachment"].ToString()) : 0;
                                // A missing hasPermission defaults to true.
                                NewRecord.HasPermission = (jRec["hasPermission"] != null) ? Convert.ToBoolean(Convert.ToInt16(jRec["hasPermission"].ToString())) : true;

                                // Every record goes into All; Favorite is independent; OrgId above
                                // 0 means Shared, otherwise My. For example, a favorite with OrgId
                                // 5 lands in All, Favorite and Shared, and one with OrgId 0 lands
                                // in All, Favorite and My.
                                RecordsAll.Add(NewRecord); // All
                                if (NewRecord.IsFavorite)
                                    FavoriteRecords.Add(NewRecord); // Favorites = Favorite
                                if (NewRecord.OrgId > 0)
                                    SharedRecords.Add(NewRecord); // Shared = Organization
                                if (NewRecord.OrgId <= 0)
                                    MyRecords.Add(NewRecord); // My
                            }

                        }
                    }
                }
            }
            // Named arguments make the order of the four collections explicit against the
            // delegate's parameters.
            callback(All: RecordsAll, My: MyRecords, Shared: SharedRecords, Favorite: FavoriteRecords);
        }

        /// <summary>
        /// Returns null when JResult is null or its status is "error"; otherwise builds a new
        /// Record from JResult["record"], and reads teams, members, comments and hasPermission from
        /// JResult itself.
        /// </summary>
        internal static Record ParseSingleRecord(JObject JResult)
        {
            Record OneRecord = null;
            if (JResult != null)
            {
                if (JResult["status"].ToString() != "error")
                {
                    OneRecord = new Record();
                    JObject record = JResult["record"] as JObject;
                    OneRecord.Id = Convert.ToInt32(record["id"]);
                    OneRecord.UserId = Convert.ToInt32(record["user_id"]);
                    // A JSON null organization_id becomes 0, which selects the user image folder
                    // in GetIconURI.
                    string strOrgId = (record["organization_id"].Type != JTokenType.Null) ? record["organization_id"].ToString() : "0";
                    OneRecord.OrgId = Convert.ToInt32(strOrgId);

                    bool bIsCDNIcon = record["cdnIcon"] != null ? (record["cdnIcon"].ToString() == "1") : false;
                    OneRecord.Icon = new BitmapImage(new Uri("pack://application:,,,/SyvaRa;component/Resources/images/teams_logo.png"));
                    // The bundled logo is always the initial Icon; the resolved address is only
                    // stored in StrIconUri, the same as in Parse.
                    OneRecord.StrIconUri = GetIconURI(record["image"].Type == JTokenType.Null ? null : record["image"].ToString(), OneRecord.OrgId, bIsCDNIcon);

                    OneRecord.TypeId = Convert.ToInt32(record["type_id"]);
                    // A JSON null last modifier id becomes 0.
                    OneRecord.LastModifierId = Convert.ToInt32(record["last_modifier_id"].Type != JTokenType.Null ? record["last_modifier_id"] : 0);

                    OneRecord.Description = (string)record["description"];
                    // The string casts leave note, remind_at and other missing text fields null
                    // here, whereas Parse turns a missing note into an empty string.
                    OneRecord.Note = (string)record["note"];
                    OneRecord.ViewCount = Convert.ToInt32(record["view_count"]);
                    OneRecord.HasAttachment = Convert.ToInt32(record["has_attachment"]);
                    OneRecord.RemindDate = (string)record["remind_at"];
                    OneRecord.CreatedDate = (string)record["created_at"];
                    string createdDate = OneRecord.CreatedDate;
                    // created_at is parsed with the en-US culture and reformatted as a
                    // three-letter month, two-digit day and four-digit year; the format call uses
                    // the current culture for the month name.
                    IFormatProvider provider = new System.Globalization.CultureInfo("en-US", true);
                    DateTime dateTime = DateTime.Parse(createdDate, provider);
                    OneRecord.CreatedDate = string.Format("{0:MMM dd, yyyy}", dateTime);
                    OneRecord.UpdatedDate = (string)record["updated_at"];

                    // Each collection is created if needed and emptied, so it holds only what this
                    // response supplies.
                    if (OneRecord.Fields == null)
                        OneRecord.Fields = new ObservableCollection<RecordField>();
                    OneRecord.Fields.Clear();
                    // Here details is checked before flds, the opposite order from Parse, so when
                    // both exist only details is read.
                    if (record["details"] != null)
                    {
                        JArray jFields = record["details"] as JArray;
                        if (jFields != null)
                            foreach (JObject jField in jFields)
                            {
                                RecordField Field = new RecordField();
                                Field.Id = (int)jField["id"];
                                Field.Type = (string)jField["type"];
                                Field.Label = ((string)jField["label"]).Trim();
                                Field.Value = (string)jField["value"];
                                Field.IsMask = Convert.ToBoolean(Convert.ToInt16(jField["is_mask"]));
                                Field.CreatedDate = (string)jField["created_at"];
                                Field.UpdatedDate = (string)jField["updated_at"];
                                OneRecord.Fields.Add(Field);
                            }
                    }
                    else if (record["flds"] != null)
                    {
                        JArray jFields = record["flds"] as JArray;
                        if (jFields != null)
                            foreach (JObject jField in jFields)
                            {
                                RecordField Field = new RecordField();
                                Field.Type = (string)jField["type"];
                                Field.Label = (string)jField["label"];
                                Field.Value = (string)jField["value"];
                                OneRecord.Fields.Add(Field);
                            }
                    }
                    if (OneRecord.Tags == null)
                        OneRecord.Tags = new ObservableCollection<RecordTag>();
                    OneRecord.Tags.Clear();
                    JArray jTags = record["tags"] as JArray;
                    if (jTags != null)
                        foreach (JObject jTag in jTags)
                        {
                            RecordTag Tag = new RecordTag();
                            Tag.Id = (int)jTag["id"];
                            Tag.Name = (string)jTag["tag"];
                            Tag.CreatedDate = (string)jTag["created_at"];
                            Tag.UpdatedDate = (string)jTag["updated_at"];
                            // Tags whose name is blank after trimming are dropped.
                            if (Tag.Name.Trim().Length > 0)
                                OneRecord.Tags.Add(Tag);
                        }

                    if (OneRecord.Teams == null)
                        OneRecord.Teams = new ObservableCollection<EditorTeam>();
                    OneRecord.Teams.Clear();

                    // Teams come from the top-level teams array and are kept only when
                    // User.Instance.MyTeams reports containing them, so teams outside the current
                    // user's list never appear.
                    JArray jTeams = JResult["teams"] as JArray;
                    if (jTeams != null)
                    {
                        foreach (JObject jTeam in jTeams)
                        {
                            EditorTeam Team = new EditorTeam();
                            Team.Id = (int)jTeam["id"];
                            Team.Name = (string)jTeam["name"];
                            Team.UserId = (int)jTeam["user_id"];
                            Team.IsCreator = Convert.ToBoolean(Convert.ToInt16(jTeam["is_creator"]));
                            Team.MemberCount = (int)jTeam["userCount"];

                            if (User.Instance.MyTeams.Contains(Team))
                                OneRecord.Teams.Add(Team);
                        }
                    }
                    // The record's teams array lists team_id values with edit rights; each match
                    // sets IsEditor on a team already in OneRecord.Teams, and ids without a match
                    // are ignored.
                    JArray jEditorTeams = record["teams"] as JArray;
                    if (jEditorTeams != null)
                    {
                        foreach (JObject jEditorTeam in jEditorTeams)
                        {
                            foreach (EditorTeam Team in OneRecord.Teams)
                            {
                                if (Team.Id == (int)jEditorTeam["team_id"])
                                {
                                    Team.IsEditor = true;
                                    break;
                                }
                            }
                        }
                    }
                    if (OneRecord.Members == null)
                        OneRecord.Members = new ObservableCollection<EditorMember>();
                    OneRecord.Members.Clear();

                    JArray jMembers = JResult["members"] as JArray;
                    if (jMembers != null)
                    {
                        foreach (JObject jMember in jMembers)
                        {
                            EditorMember Mmbr = new EditorMember();
                            Mmbr.Id = (int)jMember["id"];
                            Mmbr.Name = (string)jMember["name"];
                            Mmbr.Email = (string)jMember["email"];
                            Mmbr.IsCreator = Convert.ToBoolean(Convert.ToInt16(jMember["is_creator"]));

                            try
                            {
                                // The image value is JSON array text; the first property value of
                                // its first element is taken as the picture path. Any failure in
                                // this chain leaves ProfilePic unset and moves on to the next
                                // member.
                                string strUri = (jMember["image"]).ToString();
                                if (strUri.Length > 0)
                                {
                                    JArray jUserPic = JArray.Parse(strUri);
                                    if (jUserPic != null)
                                    {
                                        string path = (string)((jUserPic[0] as JObject).Properties().ElementAt(0)).ElementAt(0);
                                        Mmbr.ProfilePic = new BitmapImage(new Uri(path));
                                    }
                                }

                            }
                            catch (Exception ex)
                            {
                            }
                            // The current user is left out of Members, so the permission scan
                            // below can never mark the current user as an editor.
                            if (Mmbr.Id != User.Instance.id)
                                OneRecord.Members.Add(Mmbr);
                        }
                    }
                    // Each user_id in permissions sets IsEditor on the matching member already in
                    // the list; this must run after Members is filled.
                    JArray jEditorMembers = record["permissions"] as JArray;
                    if (jEditorMembers != null)
                    {
                        foreach (var jEditorMember in jEditorMembers)
                        {
                            int userId = (int)((JObject)jEditorMember)["user_id"];
                            foreach (EditorMember Mmbr in OneRecord.Members)
                            {
                                if (Mmbr.Id == userId)
                                {
                                    Mmbr.IsEditor = true;
                                    break;
                                }
                            }
                        }
                    }

                    // Attachments is only touched when files is an array; otherwise it keeps
                    // whatever the new Record starts with.
                    if (record["files"] != null)
                    {
                        JArray jFiles = record["files"] as JArray;
                        if (jFiles != null)
                        {
                            if (OneRecord.Attachments == null)
                                OneRecord.Attachments = new ObservableCollection<RecordAttachment>();
                            OneRecord.Attachments.Clear();
                            foreach (JObject jAttachment in jFiles)
                            {
                                RecordAttachment Attachment = new RecordAttachment();
                                Attachment.Id = (int)jAttachment["id"];
                                Attachment.Name = (string)jAttachment["name"];
                                OneRecord.Attachments.Add(Attachment);
                            }
                        }
                    }
                    // GroupChar comes from the first character of the description under the same A
                    // to Z rule as Parse, so the description must be non-empty.
                    char c = Char.ToUpper(OneRecord.Description[0]);
                    OneRecord.GroupChar = (c < 'A' || c > 'Z') ? '#' : c;

                    // hasPermission is read from the top level as boolean text such as "True" or
                    // "false".
                    OneRecord.HasPermission = Convert.ToBoolean(JResult["hasPermission"].ToString());

                    // The comments array is passed on as JSON text for Comments to parse.
                    if (JResult["comments"] != null)
                        OneRecord.Comments.Parse(JResult["comments"].ToString());

                    // is_favorite is cast straight to bool here, whereas Parse reads it as numeric
                    // text.
                    OneRecord.IsFavorite = (bool)record["is_favorite"];
                    if (record["creator"] != null)
                        if (record["creator"].HasValues)
                        {
                            OneRecord.Creator.Name = (string)record["creator"]["name"];
                            OneRecord.Creator.Id = (int)record["creator"]["id"];
                            try
                            {
                                // Same image-array layout and silent fallback as for members.
                                string strUri = (record["creator"]["image"]).ToString();
                                if (strUri.Length > 0)
                                {
                                    JArray jUserPic = JArray.Parse(strUri);
                                    if (jUserPic != null)
                                    {
                                        string path = (string)((jUserPic[0] as JObject).Properties().ElementAt(0)).ElementAt(0);
                                        OneRecord.Creator.ProfilePic = new BitmapImage(new Uri(path));
                                    }

                                }
                            }
                            catch (Exception ex)
                            {
                            }
                        }
                    // TypeName comes from the nested type object's name.
                    if (record["type"] != null)
                        OneRecord.TypeName = (record["type"]["name"]).ToString();
                }
            }
            return OneRecord;
        }

        /// <summary>
        /// Resolves an icon address: null image gives the bundled logo, a CDN icon is returned
        /// as-is, otherwise a server upload path is built. For example, orgId 7 and image "a.png"
        /// give URI_BASE + "/upload/images/organization/7/a.png"; orgId 0 gives URI_BASE +
        /// "/upload/images/user/a.png".
        /// </summary>
        private static string GetIconURI(string image, int orgId, bool bIsCDNIcon)
        {
            if (image == null)
                return "pack://application:,,,/SyvaRa;component/Resources/images/teams_logo.png";

            if (bIsCDNIcon)
                return image;

            if (orgId <= 0)
                return Constants.Instance.URI_BASE + "/upload/images/user/" + image;
            return Constants.Instance.URI_BASE + "/upload/images/organization/" + orgId + "/" + image;
        }

        /// <summary>
        /// Expects JTemplates["response"] to be an array of template objects and returns one
        /// RecordType per entry, in order; there is no null or status check.
        /// </summary>
        internal static List<RecordType> ParseRecordTypes(JObject JTemplates)
        {
            List<RecordType> Templates = new List<RecordType>();

            foreach (var jTemplate in (JArray)JTemplates["response"])
            {
                RecordType Template = new RecordType();
                Template.Id = (int)jTemplate["id"];
                // Empty user or organization ids become -1 through ConvertToInt32.
                Template.UserId = ConvertToInt32(jTemplate["user_id"], -1);
                Template.OrgId = ConvertToInt32(jTemplate["organization_id"], -1);
                Template.Shared = Convert.ToBoolean((int)jTemplate["shared"]);
                Template.Name = (string)jTemplate["name"];
                // The template value is re-parsed as a JSON array, and each entry becomes one
                // RecordTypeField, in the order given.
                JArray jFields = JArray.Parse(jTemplate["template"].ToString());
                foreach (var jField in jFields)
                {
                    RecordTypeField Field = new RecordTypeField();
                    Field.Index = (int)jField["index"];
                    Field.Label = (string)jField["label"];
                    Field.Name = (string)jField["name"];
                    Field.Type = (string)jField["type"];
                    Template.TypeFields.Add(Field);
                }
                Template.CreatedAt = jTemplate["created_at"].ToString();
                Template.UpdatedAt = jTemplate["updated_at"].ToString();
                Template.DeletedAt = jTemplate["deleted_at"].ToString();
                // deleted and shared are read as integers, and any nonzero value becomes true.
                Template.Deleted = Convert.ToBoolean((int)jTemplate["deleted"]);

                Templates.Add(Template);
            }
            return Templates;
        }
        /// <summary>
        /// Returns an empty collection when JResult is null or teams is missing or empty; otherwise
        /// one Team per entry, with userCount and recordCount as counts and is_creator and is_admin
        /// read as nonzero flags.
        /// </summary>
        internal static ObservableCollection<Team> ParseTeams(JObject JResult)
        {
            ObservableCollection<Team> Teams = new ObservableCollection<Team>();
            if (JResult != null && JResult["teams"] != null)
            {
                if (JResult["teams"].HasValues)
                {
                    foreach (JObject jTeam in JResult["teams"])
                    {
                        Team Team = new Team();
                        Team.Id = (int)jTeam["id"];
                        Team.Name = (string)jTeam["name"];
                        Team.MemberCount = (int)jTeam["userCount"];
                        Team.RecordCount = (int)jTeam["recordCount"];
                        Team.IsCreator = Convert.ToBoolean((int)jTeam["is_creator"]);
                        Team.IsAdmin = Convert.ToBoolean((int)jTeam["is_admin"]);
                        Teams.Add(Team);
                    }
                }
            }
            return Teams;
        }

        /// <summary>
        /// Returns defaultValue when value is null or prints as empty text, otherwise converts it:
        /// "" gives the default, "12" gives 12, and non-numeric text makes Convert throw.
        /// </summary>
        public static int ConvertToInt32(object value, int defaultValue)
        {
            if ((value == null) || (value.ToString().Length == 0))
                return defaultValue;
            return Convert.ToInt32(value);
        }

        /// <summary>
        /// Parses on a worker task and returns the list after that task finishes; an empty list
        /// comes back when the guard fails.
        /// </summary>
        internal async static System.Threading.Tasks.Task<List<ImageSource>> ParseIconUri(JObject JResult)
        {
            List<ImageSource> IconsList = new List<ImageSource>();
            await System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                // The guard checks only that the first icon has raster sizes; later icons are read
                // without that check.
                if (JResult != null && (JResult["icons"].Count() > 0 && JResult["icons"][0].HasValues && JResult["icons"][0]["raster_sizes"].HasValues))
                {
                    foreach (var jIcon in JResult["icons"] as JArray)
                    {
                        foreach (JObject jResterSize in jIcon["raster_sizes"] as JArray)
                        {
                            int ssize = 0;
                            if (int.TryParse(jResterSize["size"].ToString(), out ssize))
                            {
                                // Within each icon, the first raster size above 60 is used and the
                                // break below skips the rest: sizes 32, 64 and 128 yield only the
                                // 64 formats.
                                if (ssize > 60)
                                {
                                    var jrasters = jResterSize["formats"] as JArray;
                                    foreach (JObject jRaster in jrasters)
                                    {
                                        try
                                        {
                                            string iconUri = (jRaster["preview_url"] != null) ? jRaster["preview_url"].ToString() : "";
                                            if (iconUri.Length > 0)
                                            {
                                                // Each bitmap is created on the UI thread through
                                                // the dispatcher, and this worker waits for each
                                                // add.
                                                Application.Current.Dispatcher.Invoke(() =>
                                                {
                                                    IconsList.Add(new BitmapImage(new Uri(iconUri)));
                                                });
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // A failing format is logged with the whole formats
                                            // array and skipped, and the loop goes on with the
                                            // next format.
                                            Log.Instance.WriteLine("ParseIconUri - " + ex.Message + jrasters.ToString());
                                        }
                                    }

                                    break;
                                }
                            }
                        }
                    }
                }
            });
            return IconsList;
        }

        /// <summary>
        /// All four outputs are set to empty values first, so they stay empty unless the status is
        /// exactly "success"; this is stricter than the "error" check in the other parsers.
        /// </summary>
        internal static void ParseTeamDetails(JObject JResult, out ObservableCollection<Member> Members, out ObservableCollection<Member> NonMembers, out string CreatedDate, out string CreatedBy)
        {
            Members = new ObservableCollection<Member>();
            NonMembers = new ObservableCollection<Member>();
            CreatedDate = "";
            CreatedBy = "";
            if (JResult != null)
            {
                if (JResult["status"].ToString() == "success")
                {
                    // created_at is reformatted the same way as in ParseSingleRecord.
                    CreatedDate = (JResult["team"]["created_at"]).ToString();
                    string createdDate = CreatedDate;
                    IFormatProvider provider = new System.Globalization.CultureInfo("en-US", true);
                    DateTime dateTime = DateTime.Parse(createdDate, provider);
                    CreatedDate = string.Format("{0:MMM dd, yyyy}", dateTime);
                    if (JResult["creator"] != null)
                        if (JResult["creator"].HasValues)
                        {
                            CreatedBy = (JResult["creator"]["name"]).ToString();
                        }
                    JArray jMembers = JResult["team"]["users"] as JArray;
                    if (jMembers != null)
                    {
                        foreach (JObject jMember in jMembers)
                        {
                            Member Mmbr = new Member();
                            Mmbr.Id = (int)jMember["user_id"];
                            // An empty team_id becomes 0.
                            Mmbr.TeamId = ((jMember["team_id"]).ToString().Length > 0) ? (int)jMember["team_id"] : 0;
                            Mmbr.Name = (jMember["name"]).ToString();
                            Mmbr.Email = (jMember["email"]).ToString();
                            Mmbr.IsCreator = Convert.ToBoolean(Convert.ToInt16(jMember["is_creator"]));
                            Mmbr.IsAdmin = Convert.ToBoolean(Convert.ToInt16(jMember["is_admin"]));
                            Mmbr.IsOrgAdmin = Convert.ToBoolean(Convert.ToInt16(jMember["isOrgAdmin"]));
                            try
                            {
                                string strUri = (jMember["image"]).ToString();
                                if (strUri.Length > 0)
                                {
                                    JArray jUserPic = JArray.Parse(strUri);
                                    if (jUserPic != null)
                                    {
                                        string path = (string)((jUserPic[0] as JObject).Properties().ElementAt(0)).ElementAt(0);
                                        Mmbr.ProfilePic = new BitmapImage(new Uri(path));
                                    }

                                }
                            }
                            catch (Exception ex)
                            {
                            }

                            // Every team user is added, including the current user, unlike the
                            // member list in ParseSingleRecord.
                            Members.Add(Mmbr);
                        }
                    }

                    // Organization users

                    JObject jUsers = JResult["users"] as JObject;
                    if (jUsers != null)
                    {
                        // users is an object whose values are user entries; each one becomes a
                        // NonMembers entry with only id, name, email and is_creator read.
                        List<string> keys = jUsers.Properties().Select(p => p.Name).ToList();
                        foreach (string key in keys)
                        {
                            JObject jMember = jUsers[key] as JObject;

                            Member Mmbr = new Member();
                            Mmbr.Id = (int)jMember["id"];
                            Mmbr.Name = (jMember["name"]).ToString();
                            Mmbr.Email = (jMember["email"]).ToString();
                            Mmbr.IsCreator = Convert.ToBoolean(Convert.ToInt16(jMember["is_creator"]));
                            NonMembers.Add(Mmbr);
                        }
                    }
                }
            }
        }

    }
}
