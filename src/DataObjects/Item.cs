using System.ComponentModel;

namespace SyvaRa.DataObjects
{
    /// <summary>
    /// Base of the data objects that the windows bind to: announces its own property changes.
    /// </summary>
    public abstract class Observable : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void RaisePropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        protected void Set<T>(ref T field, T value, string name)
        {
            field = value;
            RaisePropertyChanged(name);
        }
    }

    /// <summary>
    /// Something a record can be shared with: a team or a member. Shows as its name.
    /// </summary>
    public class Item : Observable
    {
        private int _id;
        public int Id { get { return _id; } set { Set(ref _id, value, "Id"); } }

        private string _name;
        public string Name { get { return _name; } set { Set(ref _name, value, "Name"); } }

        internal void Copy(Item source)
        {
            Id = source.Id;
            Name = string.Copy(source.Name ?? "");
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
