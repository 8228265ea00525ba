/*
 * Provides a dialog for creating or editing a record type: a name, a shared flag and a list of
 * labelled fields. The constructor builds a separate working RecordType, either six blank text
 * fields or copies of the given type's fields and properties, and then makes the window its own
 * DataContext so bindings read RecordType, BtnTitle and ImgPath. Save checks the connection and
 * the input, drops fields with blank labels and renumbers the rest, then sends the type to
 * TeamsServiceAPI as an edit or a create depending on isEdit. On success it reloads templates on
 * the owning MainWindow, directly or through a ManageTypesWindow owner, and closes. The add-field
 * and shared-toggle handlers change the working copy and raise change notifications by hand so the
 * bindings refresh.
 */
using MahApps.Metro.Controls;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SyvaRa.WebServiceAPI;
using SyvaRa.DataObjects;

namespace SyvaRa.Windows
{
    /// <summary>
    /// Interaction logic for AddCustomTypesWindow.xaml
    /// </summary>
    public partial class AddCustomTypesWindow: MetroWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// Set only by the constructor; Save_Click uses it to choose EditCustomType over
        /// CreateCustomType.
        /// </summary>
        public bool isEdit = false;

        public event PropertyChangedEventHandler PropertyChanged;
        public void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        private RecordType _recordType;
        /// <summary>
        /// The setter notifies bindings only when the whole object is replaced, so changes to its
        /// fields or flags have to raise the matching notification separately.
        /// </summary>
        public RecordType RecordType
        {
            get
            {
                return _recordType;
            }
            set
            {
                _recordType = value;
                RaisePropertyChanged("RecordType");
            }
        }

        public RecordType recordType { get; set; }

        private string _btnTitle = "Save";
        /// <summary>
        /// The setter raises no notification, so the constructor raises "BtnTitle" itself once the
        /// value is set.
        /// </summary>
        public string BtnTitle
        {
            get
            {
                return _btnTitle;
            }
            set
            {
                _btnTitle = value;
            }
        }

        /// <summary>
        /// Computed from RecordType.Shared with no setter, so any code that flips Shared must raise
        /// "ImgPath" for the checkbox image to update.
        /// </summary>
        public string ImgPath
        {
            get
            {
                if (RecordType.Shared)
                    return @"/Resources/images/Checkbox-Active.png";
                else
                    return @"/Resources/images/Checkbox-UnActive.png";
            }
        }

        public AddCustomTypesWindow(RecordType type)
        {
            InitializeComponent();
            // The dialog edits this new object rather than the passed type, and copies each field
            // into a new RecordTypeField, so changes in the dialog do not touch the caller's field
            // objects.
            RecordType = new RecordType();
            if (type == null)
            {
                BtnTitle = "Save";
                isEdit = false;
                // Seeds six blank text fields named Field1 to Field6 with Index 0 to 5.
                for (int i=0; i<6; i++)
                {
                    RecordTypeField field = new RecordTypeField();
                    field.Index = i;
                    field.Label = "";
                    field.Name = "Field" + (i + 1);
                    field.Type = "text";
                    RecordType.TypeFields.Add(field);
                }
            }
            else
            {
                for (int i = 0; i < type.TypeFields.Count; i++)
                {
                    RecordTypeField field = new RecordTypeField();
                    field.Index = type.TypeFields[i].Index;
                    field.Label = type.TypeFields[i].Label;
                    // Index is copied from the source, but Name comes from list position; source
                    // fields with indexes 0 and 3 become Field1 and Field2.
                    field.Name = "Field" + (i + 1);
                    field.Type = type.TypeFields[i].Type;
                    RecordType.TypeFields.Add(field);
                }
                RecordType.Id = type.Id;
                RecordType.Name = type.Name;
                RecordType.CreatedAt = type.CreatedAt;
                RecordType.UpdatedAt = type.UpdatedAt;
                RecordType.UserId = type.UserId;
                RecordType.OrgId = type.OrgId;
                RecordType.Shared = type.Shared;
                RecordType.Deleted = type.Deleted;
                RecordType.DeletedAt = type.DeletedAt;
                BtnTitle = "Update";
                isEdit = true;
            }
            // DataContext is set after the working copy is filled, and the two computed or
            // non-notifying properties are then raised explicitly.
            DataContext = this;
            RaisePropertyChanged("BtnTitle");
            RaisePropertyChanged("ImgPath");
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            // When offline, the method shows a message and returns before it validates or calls
            // the service.
            if (((App)Application.Current).IsInternetConnected == false)
            {
                App.ShowMessage("FeatureNotAvailable",false);
                return;
            }
            if (IsMinimumDataEntered())
            {
                // IsMinimumDataEntered has already confirmed that at least one labelled field
                // exists, so this step never empties the list.
                RemoveEmptyFields();
                
                // The progress overlay is shown here and is hidden again in each outcome branch
                // below.
                RecordProgressContainer.Visibility = Visibility.Visible;
                Newtonsoft.Json.Linq.JObject result = null;

                if (isEdit)
                    result = await TeamsServiceAPI.EditCustomType(RecordType);
                else
                    result = await TeamsServiceAPI.CreateCustomType(RecordType);
                

                if (result != null)
                {
                    if(result["status"].ToString() == "success")
                    {
                        string response = result["response"].ToString();

                        //=============================Reload templates!==============
                        if (this.Owner.GetType() == typeof(MainWindow)) //added from main window!
                        {
                            await ((MainWindow)this.Owner).LoadTemplates();
                        }
                        else //added from manage window!
                        {
                            // From the manage window, the main window's templates are reloaded
                            // first, and then the manage window's list is refetched.
                            await ((MainWindow)((ManageTypesWindow)this.Owner).Owner).LoadTemplates();
                            ((ManageTypesWindow)Owner).FetchData();
                        }

                        RecordProgressContainer.Visibility = Visibility.Hidden;
                        this.Close();
                    }
                    else
                    {
                        RecordProgressContainer.Visibility = Visibility.Hidden;
                        if (result["response"].ToString().Length > 0)
                        {
                            // This token message gets no popup here; every other non-empty failure
                            // response is shown to the user as it is.
                            if(result["response"].ToString() == "Invalid or Missing token")
                            {
                                //session expired! so this code is already available!
                            }
                            else
                                App.ShowMessage("" + result["response"].ToString(), true);
                        }
                    }

                    result = null;
                }
                else
                {
                    RecordProgressContainer.Visibility = Visibility.Hidden;
                    App.ShowMessage("Failed to save the record type", true);
                }
            }
        }

        void RemoveEmptyFields()
        {
            bool isChanged = false;
            // Iterates backwards so that RemoveAt does not shift entries that have not been
            // checked yet.
            for(int i=RecordType.TypeFields.Count-1; i>=0; i--)
            {
                if(RecordType.TypeFields[i].Label.Trim().Length == 0)
                {
                    RecordType.TypeFields.RemoveAt(i);
                    isChanged = true;
                }
            }

            // Renumbers the remaining fields in place; labels "A", "", "B" leave A as Index 0 /
            // Field1 and B as Index 1 / Field2.
            if(isChanged) //update the index and names!
            {
                for(int i=0; i < RecordType.TypeFields.Count; i++)
                {
                    RecordType.TypeFields[i].Index = i;
                    RecordType.TypeFields[i].Name = "Field" + (i + 1);
                }
            }
        }
        /// <summary>
        /// A name made only of spaces passes this check because only null or empty is rejected,
        /// while labels are trimmed before they count as filled.
        /// </summary>
        bool IsMinimumDataEntered()
        {
            if (string.IsNullOrEmpty(RecordType.Name))
            {
                App.ShowMessage("Please enter type name",true);
                return false;
            }
            bool foundEmpty = true;
            for(int i=0; i < RecordType.TypeFields.Count; i++)
            {
                if (RecordType.TypeFields[i].Label.Trim().Length > 0)
                    foundEmpty = false;
            }

            if (foundEmpty)
            {
                App.ShowMessage(string.Format(App.LoadString("PleaseFillField"), ""),true);
                return false;
            }
            return true;
        }

        /// <summary>
        /// The new field takes the next position; with 6 fields it gets Index 6 and Name Field7.
        /// RecordType is then raised so bindings re-read the list.
        /// </summary>
        private void AddFieldBtn_Click(object sender, RoutedEventArgs e)
        {
            int fieldCount = RecordType.TypeFields.Count;

            RecordTypeField field = new RecordTypeField();
            field.Index = fieldCount;
            field.Label = "";
            field.Name = "Field" + (fieldCount + 1);
            field.Type = "text";
            RecordType.TypeFields.Add(field);

            RaisePropertyChanged("RecordType");
        }

        private void SharedBtn_Click(object sender, RoutedEventArgs e)
        {
            RecordType.Shared = !RecordType.Shared;
            RaisePropertyChanged("ImgPath");
        }

        /// <summary>
        /// Acts only when the routed source is named ShowHideBtn. It climbs three visual parents
        /// from the button and searches that subtree for a Popup named ShowHidePopup, so it depends
        /// on the item template keeping that nesting.
        /// </summary>
        private void ShowHideBtn_Click(object sender, RoutedEventArgs e)
        {
            FrameworkElement element = e.Source as FrameworkElement;
            string name = element.Name;

            if (name == "ShowHideBtn")
            {
                Button button = (Button)sender;
                var myPopup = TreeHelper.FindChild<System.Windows.Controls.Primitives.Popup>(VisualTreeHelper.GetParent(VisualTreeHelper.GetParent(VisualTreeHelper.GetParent(button))), "ShowHidePopup");
                myPopup.IsOpen = true;
            }
        }
    }
}
