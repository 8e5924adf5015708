/*
 * Gives the about page its title and a command that opens a fixed web address in the system
 * browser through Xamarin.Essentials.
 */
using System;
using System.Windows.Input;

using RenleVia.V5.Utils;

using Xamarin.Forms;
using Xamarin.Essentials;

namespace RenleVia.V5.ViewModels
{
    public class AboutViewModel : BaseViewModel
    {
        public AboutViewModel()
        {
            Title = "Hakkında";
            OpenWebCommand = new Command(async () => await Browser.OpenAsync("https://xamarin.com"));
        }

        public ICommand OpenWebCommand { get; }
    }
}
