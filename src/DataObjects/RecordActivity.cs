using System.Collections.Generic;
using System.Collections.ObjectModel;
using Newtonsoft.Json.Linq;

namespace SyvaRa.DataObjects
{
    /// <summary>
    /// One entry of a record's history: who did what, and when (UTC).
    /// </summary>
    public class RecordActivity
    {
        public int UserId { get; set; }
        public string UserName { get; set; }
        public string Action { get; set; }
        public string CreatedAt { get; set; }

        /// <summary>
        /// Reads the "response" list of an activity reply; a null or error reply gives an empty list.
        /// </summary>
        public static List<RecordActivity> Parse(JObject json)
        {
            var list = new List<RecordActivity>();
            JArray entries = json == null ? null : json["response"] as JArray;
            if (entries == null)
                return list;
            foreach (JObject entry in entries)
            {
                list.Add(new RecordActivity
                {
                    UserId = (int)entry["user_id"],
                    UserName = (string)entry["name"],
                    Action = (string)entry["action"],
                    CreatedAt = (string)entry["created_at"]
                });
            }
            return list;
        }
    }

    /// <summary>
    /// One comment on a record.
    /// </summary>
    public class RecordComment
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public string UserName { get; set; }
        public string Comment { get; set; }
        public string CreatedAt { get; set; }
    }

    /// <summary>
    /// A record's comments, refilled from the JSON list the service sends.
    /// </summary>
    public class RecordComments : ObservableCollection<RecordComment>
    {
        public void Parse(string json)
        {
            Clear();
            foreach (JObject entry in JArray.Parse(json))
            {
                Add(new RecordComment
                {
                    Id = (int)entry["id"],
                    UserId = (int)entry["user_id"],
                    UserName = (string)entry["name"],
                    Comment = (string)entry["comment"],
                    CreatedAt = (string)entry["created_at"]
                });
            }
        }
    }
}
