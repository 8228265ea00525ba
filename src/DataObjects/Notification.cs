/*
 * Plain data holder for one notification, with its team and record ids, creator picture and name,
 * message, key, event, elapsed-time text and read flag; the constructor leaves the picture null.
 */
using System.Windows.Media.Imaging;

namespace SyvaRa.DataObjects
{
    public  class Notification
    {
        public int Id;
        public int TeamId;
        public int RecordId;
        public Notification()
        {
            CreatorPic = null;
        }
        public BitmapImage CreatorPic { get; set; }
        public string CreatorName { get; set; }
        public string Message { get; set; }
        public string Key { get; set; }
        public string Event { get; set; }
        public string TimeElapsed { get; set; }
        public bool IsRead { get; set; }
    }
}
