/*
 * Shows the archive web page in a web view and answers requests that the page's script sends
 * through a registered action callback. When connected, the constructor loads a host-based URL and
 * hooks ExecuteActionFromJavascript. Photo, device-info and GPS requests go to the device helper,
 * and each non-null result is passed back by calling a script function with escaped text. The
 * loading flag ties that callback to webOnNavigating: after an action starts, the next navigation
 * is cancelled once.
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
    public partial class PwArchive : ContentPage
    {
        private DeviceFeaturesHelper _deviceFeaturesHelper;
        /// <summary>
        /// Tells OnAppearing that the constructor already loaded the page, so only later
        /// appearances reload it.
        /// </summary>
        private bool first = true;
        /// <summary>
        /// Raised by every script action and cleared by the one navigation it cancels.
        /// </summary>
        private bool loading;

        public PwArchive()
        {
            InitializeComponent();
            Title = "Arşiv";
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
            // The random number gives each call a different URL, e.g.
            // host/Mobile/Archive?clientId=7&rnd=12345, so every reload asks for a distinct
            // address.
            return string.Format("{0}/Mobile/Archive?clientId={1}&rnd={2}", App.global.Get("HostName", ""), App.connect.ClientId, rnd.Next().ToString());
        }

        private static string jsText(object value)
        {
            if (value == null)
                return "";
            // Backslashes are doubled first so the escapes added afterwards are not doubled again.
            // For example, O'Neil followed by a newline and A becomes O\'Neil\nA, which is safe
            // inside single quotes.
            return value.ToString().Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // The progress animation runs to 90% over 900 ms on every appearance, not just on
            // reloads.
            await progress.ProgressTo(0.9, 900, Easing.SpringIn);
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
            DependencyService.Get<IToolbarItemBadgeService>().SetBadge(this, ToolbarItems[0], string.Format("{0}",cnt), Color.Red, Color.White);
        }

        private void webOnNavigating(object sender, WebNavigatingEventArgs e)
        {
            // Blocks exactly one navigation after a script action, then lets later ones through;
            // the progress bar is shown either way.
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
            // This is set before any branch matches, so even an unknown action cancels the next
            // navigation.
            loading = true;
            if (param1 != null && param1.Equals("PHOTO") && param2.Equals("CAMERA"))
            {
                var data = await _deviceFeaturesHelper.TakePhoto(this);
                if (data != null)
                {
                    loading = true;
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
