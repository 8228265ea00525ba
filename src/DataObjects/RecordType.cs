/*
 * Holds one record type's metadata and its list of typed fields, with a Clone that copies the
 * scalar values into a new instance.
 */
using System;
using System.Windows;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.ObjectModel;


namespace SyvaRa.DataObjects
{
    public class RecordType : ICloneable
    {
        public int Id;
        public string Name { get; set; }
        public ObservableCollection<RecordTypeField> TypeFields { get; set; }
        public string CreatedAt { get; set; }
        public string UpdatedAt { get; set; }
        public int UserId { get; set; }
        public int OrgId { get; set; }
        public bool Shared { get; set; }
        public string DeletedAt { get; set; }
        public bool Deleted { get; set; }

        /// <summary>
        /// TypeFields starts as an empty collection, so fields can be added to a new instance
        /// without a null check.
        /// </summary>
        public RecordType()
        {
            TypeFields = new ObservableCollection<RecordTypeField>();
        }

        /// <summary>
        /// The clone gets the same TypeFields collection object as the original, so adding or
        /// removing fields on either one shows in both; null timestamps come back as empty strings.
        /// </summary>
        public object Clone()
        {
            return new RecordType()
            {
                Id = this.Id,
                Name = this.Name,
                TypeFields = this.TypeFields,
                CreatedAt = String.Copy(this.CreatedAt ?? ""),
                UpdatedAt = String.Copy(this.UpdatedAt ?? ""),
                DeletedAt = String.Copy(this.DeletedAt ?? ""),
                UserId = this.UserId,
                OrgId = this.OrgId,
                Shared = this.Shared,
                Deleted = this.Deleted
            };
        }
    }
}
