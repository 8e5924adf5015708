/*
 * Constructing this page logs out: it clears the app's active flag, disconnects the shared
 * connection, then shows the login page.
 */
using System.ComponentModel;

using Xamarin.Forms;

namespace RenleVia.V5.Views
{
    [DesignTimeVisible(false)]
    public partial class LogoutPage : ContentPage
    {
        public LogoutPage()
        {
            InitializeComponent();
            App.IsActive = false;
            App.connect.DisConnect();
            // Replacing the root page discards the current page hierarchy rather than pushing onto
            // it.
            Application.Current.MainPage = new LoginPage();
        }
    }
}
