/*
 * Holds one record tag and can produce an independent copy of it.
 */
namespace SyvaRa.DataObjects
{
    public class RecordTag
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string CreatedDate { get; set; }
        public string UpdatedDate { get; set; }

        /// <summary>
        /// New tags start with Id 0 and an empty name; the dates stay null.
        /// </summary>
        public RecordTag()
        {
            Id = 0;
            Name = "";
        }
        /// <summary>
        /// Copy turns null strings into empty ones, so a source with a null CreatedDate yields "".
        /// </summary>
        internal static RecordTag Copy(RecordTag SrcTag)
        {
            RecordTag Tag = new RecordTag();
            Tag.Id = SrcTag.Id;
            Tag.Name = string.Copy(SrcTag.Name ?? "");
            Tag.CreatedDate = string.Copy(SrcTag.CreatedDate ?? "");
            Tag.UpdatedDate = string.Copy(SrcTag.UpdatedDate ?? "");
            return Tag;
        }
    }
}
