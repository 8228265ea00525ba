/*
 * Shows a window listing the activity history of one record. The id given to the constructor is
 * used when the window initializes to fetch that record's activity from the web service. A
 * progress panel stays visible during the request, and the parsed RecordActivity list is then
 * bound to ActivityList.
 */
using MahApps.Metro.Controls;
using System;
using System.Windows;
using System.Collections.Generic;
using SyvaRa.DataObjects;
using Newtonsoft.Json.Linq;
using SyvaRa.WebServiceAPI;

namespace SyvaRa
{
    /// <summary>
    /// Interaction logic for RecordActivityWindow.xaml
    /// </summary>
    public partial class RecordActivityWindow : MetroWindow
    {
        int RecordId;
        public List<RecordActivity> RecordActivityList { get; set; }
        /// <summary>
        /// The id is stored before InitializeComponent, so it is already set when the Initialized
        /// handler reads it.
        /// </summary>
        public RecordActivityWindow(int recordId)
        {
            RecordId = recordId;
            InitializeComponent();
        }

        private async void MetroWindow_Initialized(object sender, EventArgs e)
        {
            ProgressContainer.Visibility = Visibility.Visible;
            var response = await TeamsServiceAPI.GetActivityByRecord(RecordId);
            JObject json = response;
            ProgressContainer.Visibility = Visibility.Collapsed;
            RecordActivityList = RecordActivity.Parse(json);
            ActivityList.ItemsSource = RecordActivityList;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
