/*
 * Shows an about page by loading a web page from the configured host into a web view, with the
 * client id, version and a random number in the query string; a progress bar is visible while
 * navigation runs and hidden when it ends.
 */
using System;
using RenleVia.V5.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RenleVia.V5.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AboutPage : ContentPage
    {
        public AboutPage()
        {
            InitializeComponent();
            Title = "Hakkında";

            // The constructor loads the page only when connected, but OnAppearing loads it again
            // regardless.
            if (App.connect.Connected)
            {
                webView.Source = getUrl();
            }
        }

        string getUrl()
        {
            Random rd = new Random();
            // The placeholders are out of argument order: {3} takes the version number and {2} the
            // random value.
            return string.Format("{0}/Mobile/About?clientId={1}&vers={3}&rnd={2}",
                App.global.Get("HostName", ""),
                App.connect.ClientId,
                rd.Next().ToString(),
                ViewModels.Global.versionNumber);
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            webView.Source = getUrl();
            await progress.ProgressTo(0.9, 900, Easing.SpringIn);
        }

        public void setBadge(int cnt)
        {
            // This assumes the page has at least one toolbar item; the count is shown as text in
            // red with white.
            DependencyService.Get<IToolbarItemBadgeService>()
                .SetBadge(this, ToolbarItems[0], string.Format("{0}", cnt), Color.Red, Color.White);
        }

        void webOnNavigating(object sender, WebNavigatingEventArgs e)
        {
            progress.IsVisible = true;
        }

        void webOnEndNavigating(object sender, WebNavigatedEventArgs e)
        {
            progress.IsVisible = false;
        }
    }
}
