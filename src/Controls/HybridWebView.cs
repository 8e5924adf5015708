using System;
using Xamarin.Forms;

namespace RenleVia.V5.Controls
{
    /// <summary>
    /// A web view whose page can call the app: the platform's web view passes each call to
    /// InvokeAction, which runs the action that the page registered.
    /// </summary>
    public class HybridWebView : WebView
    {
        private Action<string, string> action;

        public void RegisterAction(Action<string, string> callback)
        {
            action = callback;
        }

        public void InvokeAction(string param1, string param2)
        {
            action?.Invoke(param1, param2);
        }
    }
}
