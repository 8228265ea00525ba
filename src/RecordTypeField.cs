/*
 * Holds one field of a record type for data binding; setting Type raises PropertyChanged for
 * ImgBasedOnType so bound views refresh the matching icon.
 */
using System.ComponentModel;

namespace SyvaRa
{
    public class RecordTypeField : INotifyPropertyChanged
    {
        private string _Type;
        public event PropertyChangedEventHandler PropertyChanged;
        public int Index { get; set; }
        public string Label { get; set; }
        public string Name { get; set; }

        public string Type
        {
            get { return _Type; }
            set 
            { 
                _Type = value;
                // Skips notification when no handler is attached; it fires even when the value is
                // unchanged.
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("ImgBasedOnType"));
                }
            
            }
        }

        /// <summary>
        /// The comparisons are case-sensitive, so "Text", null or any unknown type yields an empty
        /// path.
        /// </summary>
        public string ImgBasedOnType
        {
            get 
            {
                if (Type == "text")
                {
                    return @"../Resources/images/eye.png";
                } 
                else if (Type == "password") 
                {
                    return @"../Resources/images/eye-crossed.png";
                }
                else if (Type == "secret")
                {
                    return @"../Resources/images/secret.png";
                }
                else
                {
                    return "";
                }
            }
        }
    }
}
