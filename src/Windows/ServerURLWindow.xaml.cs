/*
 * Lets the user choose the server host. A blank entry resets the saved host to the default. Any
 * other text is parsed as an absolute URI and its host is pinged on a background task. On success
 * the host is saved to settings and to Constants and the window closes; otherwise an error message
 * is shown.
 */
using System;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using SyvaRa.Properties;

namespace SyvaRa.Windows
{
  public partial class ServerURLWindow
  {

    public ServerURLWindow()
    {
      InitializeComponent();
      this.Hostname.Text = Settings.Default.Hostname;
    }

    private async void Connect_Click(object sender, RoutedEventArgs e)
    {

      // Just clear the hostname if it's blank
      if (String.IsNullOrEmpty(Hostname.Text))
      {
        Settings.Default.Hostname = "";
        Settings.Default.Save();
        Constants.Instance.URI_HOST = Constants.DEFAULT_URI_HOST_SYVARA;
        this.Close();
      }

      ErrorMessage.Visibility = Visibility.Hidden;

      // Check if it looks like a URL - match SyvaRa authentication protocol validation IF present, otherwise default
      Uri HostUri;
      var HostString = Hostname.Text;
      if (!Uri.TryCreate(HostString, UriKind.Absolute, out HostUri) && !Uri.TryCreate("https://" + HostString, UriKind.Absolute, out HostUri))
      {
        ErrorMessage.Visibility = Visibility.Visible;
        return;
      }
      
      // Check if the host can be reached    
      Progress.IsActive = true;
      var result = await Task.Factory.StartNew(() =>
      {
        try
        {
          var options = new PingOptions();
          var pinger = new Ping();
          var buffer = new byte[32];
          var timeout = 10000;

          // The timeout is 10000 ms. Exceptions, such as an unresolvable host, become
          // IPStatus.Unknown, so the awaited task yields a status instead of throwing.
          PingReply reply = pinger.Send(HostUri.Host, timeout, buffer, options);
          return reply.Status;
        }
        catch(Exception)
        {
          return IPStatus.Unknown;
        }
      });

      if (result == IPStatus.Success)
      {
        // Authority keeps a port other than the scheme's default.
        Settings.Default.Hostname = HostUri.Authority+HostUri.AbsolutePath;
        Settings.Default.Save();
        Constants.Instance.URI_HOST = HostUri.Authority + HostUri.AbsolutePath;
        this.Close();
        return;
      }
      // This is reached on any status other than Success, including Unknown from a caught
      // exception.
      Progress.IsActive = false;
      ErrorMessage.Visibility = Visibility.Visible;
      Connect.Visibility = Visibility.Visible;

    }

    private void Hostname_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
      ErrorMessage.Visibility = Visibility.Hidden;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
      Close();
    }

  }
}
