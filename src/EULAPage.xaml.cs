/*
 * Gates the app on a stored license acceptance flag. On arrival it either forwards straight to the
 * main page, when local settings already hold a true acceptance value, or loads the bundled
 * license HTML into the browser control. Agreeing stores true and moves on. Declining stores false
 * and terminates the app.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Windows.Storage;

namespace OEMSDBackupRestore
{
    public partial class EULAPage : PhoneApplicationPage
    {
        public EULAPage()
        {
            InitializeComponent();
        }

        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            ApplicationDataContainer localSettings = ApplicationData.Current.LocalSettings;
            // Both the key and a true value are needed to skip the license; a missing key or a
            // stored false shows the license page.
            if (localSettings.Values.ContainsKey("EULAAcceptanceStatus")
                    && Convert.ToBoolean(localSettings.Values["EULAAcceptanceStatus"]))
            {
                NavigationService.Navigate(new Uri("/MainPage.xaml", UriKind.Relative));
            }
            else
            {
                wbEULA.Navigate(new Uri("/EULA/EULA.html", UriKind.Relative));
            }
        }

        private void btnAgree_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            ApplicationData.Current.LocalSettings.Values["EULAAcceptanceStatus"] = true;
            NavigationService.Navigate(new Uri("/MainPage.xaml", UriKind.Relative));
        }

        private void btnCancel_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            ApplicationData.Current.LocalSettings.Values["EULAAcceptanceStatus"] = false;
            // False is written before terminating, so the next launch fails the check above and
            // shows the license again.
            Application.Current.Terminate();
        }

        private void wbEULA_Navigated(object sender, NavigationEventArgs e)
        {

        }
    }
}
