/*
 * Shows the server's report page in a WebView and displays a progress bar while it loads. The URL
 * is built once in the constructor, only when App.connect is already connected, from the stored
 * HostName and the session ClientId. Otherwise the WebView gets no source.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using RenleVia.V5.Services;

namespace RenleVia.V5.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PwReports : ContentPage
    {

        public PwReports()
        {
            InitializeComponent();

            Title = "Raporlar";

            if (App.connect.Connected == true)
            {
                Random rnd = new Random();

                // The random number makes the URL differ each time the page is constructed, so two
                // constructions rarely request the same address.
                string url = string.Format("{0}/Mobile/Report/?clientId={1}&rnd={2}", App.global.Get("HostName", ""), App.connect.ClientId, rnd.Next().ToString());
                webView.Source = url;
            }

        }

        protected async override void OnAppearing()
        {
            base.OnAppearing();
            // Animates the bar to 90% over 900 ms; it stays there until webOnEndNavigating hides
            // it.
            await progress.ProgressTo(0.9, 900, Easing.SpringIn);
        }

        public void setBadge(int cnt)
        {
            // Requires at least one toolbar item from the XAML; with none, ToolbarItems[0] throws
            // ArgumentOutOfRangeException.
            DependencyService.Get<IToolbarItemBadgeService>().SetBadge(this, ToolbarItems[0], $"{cnt}", Color.Red, Color.White);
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
