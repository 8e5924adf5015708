/*
 * Builds the app's Xamarin.Forms shell, then registers named routes so navigation can open the
 * login, inbox, archive, reports and logout pages by string.
 */
using RenleVia.V5.Views;
using Xamarin.Forms;

namespace RenleVia.V5
{
    public partial class AppShell : Shell
    {
        public string clientId;
        public AppShell()
        {
            InitializeComponent();
            // Each name here must match the route string used when navigating.
            Routing.RegisterRoute("LoginPage", typeof(LoginPage));
            Routing.RegisterRoute("PwInbox", typeof(PwInbox));
            Routing.RegisterRoute("PwArchive", typeof(PwArchive));
            Routing.RegisterRoute("PwReports", typeof(PwReports));
            Routing.RegisterRoute("LogoutPage", typeof(LogoutPage));
        }
    }
}
