/*
 * Team data that extends Item with creator, admin, member and record counts, raises change notices
 * for RecordCount and Records, copies from another team, and compares teams by Id alone.
 */
using System;
using System.Collections.ObjectModel;

namespace SyvaRa.DataObjects
{
    public class Team : Item, IEquatable<Team>
    {
        public int UserId { get; set; }
        public bool IsCreator { get; set; }
        public bool IsAdmin { get; set; }
        public int MemberCount { get; set; }
        private int _recordCount;
        public int RecordCount
        {
            get
            {
                return this._recordCount;
            }
            set
            {
                this._recordCount = value;
                this.RaisePropertyChanged("RecordCount");
            }
        }

        public string CreatedDate { get; set; }
        /// <summary>
        /// Writing this public field directly skips both the change notice and the RecordCount
        /// update that the Records setter performs.
        /// </summary>
        public ObservableCollection<Record> _records;
        public ObservableCollection<Record> Records
        {
            get
            {
                return this._records;
            }
            set
            {
                this._records = value;
                this.RaisePropertyChanged("Records");
                // Assigning Records also sets RecordCount to its count, which raises a second
                // notice: five records make RecordCount 5.
                RecordCount = _records.Count;
            }
        }

        /// <summary>
        /// Copies the Item part and the scalar fields but not Records; a null CreatedDate becomes
        /// "".
        /// </summary>
        internal void Copy(Team srcTeam)
        {
            base.Copy(srcTeam);
            this.UserId = srcTeam.UserId;
            this.IsCreator = srcTeam.IsCreator;
            this.IsAdmin = srcTeam.IsAdmin;
            this.MemberCount = srcTeam.MemberCount;
            this.RecordCount = srcTeam.RecordCount;
            this.CreatedDate = string.Copy(srcTeam.CreatedDate ?? "");
        }

        /// <summary>
        /// Two teams are equal when their Ids match; a null other is never equal.
        /// </summary>
        public bool Equals(Team other)
        {
            if (other == null) return false;
            return (other.Id == this.Id);
        }
    }
}
