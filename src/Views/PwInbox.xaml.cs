/*
 * Shows the inbox web page in a web view and serves camera, gallery, device-info and GPS requests
 * from the page's script. When connected, the constructor loads the page and registers the
 * callback. Results are returned through script calls. A loading flag makes the navigation after
 * each action get cancelled. Each appearance after the first reloads the page with a new random
 * query value.
 */
using System;
using RenleVia.V5.Controls;
using RenleVia.V5.Services;
using RenleVia.V5.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RenleVia.V5.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PwInbox : ContentPage
    {
        /// <summary>
        /// Exists only when the connection was up at construction, the same case in which the
        /// action callback is registered.
        /// </summary>
        private DeviceFeaturesHelper _deviceFeaturesHelper;
        private bool first = true;
        private bool loading;

        public PwInbox()
        {
            InitializeComponent();
            Title = "İşlerim";
            if (App.connect.Connected)
            {
                webView.Source = getUrl();
                webView.RegisterAction(ExecuteActionFromJavascript);
                _deviceFeaturesHelper = new DeviceFeaturesHelper();
            }
        }

        private string getUrl()
        {
            var rnd = new Random();
            // With no HostName setting, the empty default leaves the URL starting at
            // /Mobile/Inbox.
            return string.Format("{0}/Mobile/Inbox?clientId={1}&rnd={2}", App.global.Get("HostName", ""), App.connect.ClientId, rnd.Next().ToString());
        }

        private static string jsText(object value)
        {
            if (value == null)
                return "";
            return value.ToString().Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // The first appearance follows the constructor's own load, so it only clears the flag.
            // Later appearances reload and animate the progress bar to 90%.
            if (first)
                first = false;
            else
            {
                webView.Source = getUrl();
                await progress.ProgressTo(0.9, 900, Easing.SpringIn);
            }
        }

        public void setBadge(int cnt)
        {
            // Indexing ToolbarItems[0] requires the page to declare at least one toolbar item. The
            // count is shown as plain text, e.g. 3 becomes "3".
            DependencyService.Get<IToolbarItemBadgeService>().SetBadge(this, ToolbarItems[0], string.Format("{0}", cnt), Color.Red, Color.White);
        }

        private void webOnNavigating(object sender, WebNavigatingEventArgs e)
        {
            // The navigation following a script action is refused once, and the flag is reset so
            // the next one proceeds.
            if (loading)
            {
                loading = false;
                e.Cancel = true;
            }

            progress.IsVisible = true;
        }

        private void webOnEndNavigating(object sender, WebNavigatedEventArgs e)
        {
            progress.IsVisible = false;
        }

        private async void ExecuteActionFromJavascript(string param1, string param2)
        {
            // Setting the flag here covers every action, matched or not, before any await.
            loading = true;
            if (param1 != null && param1.Equals("PHOTO") && param2.Equals("CAMERA"))
            {
                var data = await _deviceFeaturesHelper.TakePhoto(this);
                if (data != null)
                {
                    loading = true; 
                    // The file name and data are escaped so quotes or line breaks in them cannot
                    // end the script's string literals.
                    await webView.EvaluateJavaScriptAsync("setresult_selectphoto('" + jsText(data.FileName) + "','" + jsText(data.Data) + "')");
                }
            }
            else if (param1 != null && param1.Equals("PHOTO") && param2.Equals("GALLERY"))
            {
                var data = await _deviceFeaturesHelper.SelectPhoto(this);
                if (data != null)
                {
                    loading = true; 
                    await webView.EvaluateJavaScriptAsync("setresult_selectphoto('" + jsText(data.FileName) + "','" + jsText(data.Data) + "')");
                }
            }
            else if (param1 != null && param1.Equals("DEVICEINFO"))
            {
                var data = await _deviceFeaturesHelper.GetDeviceData();
                if (data != null)
                {
                    await webView.EvaluateJavaScriptAsync("setresult_getdeviceinfo('" + jsText(data) + "')");
                }
            }
            else if (param1 != null && param1.Equals("GPS"))
            {
                var data = await _deviceFeaturesHelper.GetGpsLocation();
                if (data != null)
                {
                    await webView.EvaluateJavaScriptAsync("setresult_getgpslocation('" + jsText(data) + "')");
                }
            }
        }
    }
}
