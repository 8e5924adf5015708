/*
 * Sets up the login form with a LoginViewModel as its binding context and shows the model's
 * invalid-login messages as error dialogs. Saved host, user and password values are filled in, and
 * pressing Enter moves from host to user to password and then submits.
 */
using RenleVia.V5.ViewModels;
using RenleVia.V5.Utils;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RenleVia.V5.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage : ContentPage
    {
        public LoginPage()
        {
            var vm = new LoginViewModel();
            BindingContext = vm;
            vm.DisplayInvalidLoginPrompt += (message) => Utils.Utils.ShowError(this, "Error", message, "Tamam");

            InitializeComponent();

            // KeyboardFlags.None turns off capitalization, spellcheck and suggestions, so hosts
            // and user names are typed exactly.
            HostName.Keyboard = Keyboard.Create(KeyboardFlags.None);
            UserName.Keyboard = Keyboard.Create(KeyboardFlags.None);

            HostName.Text = App.global.Get("HostName", "");
            UserName.Text = App.global.Get("UserName", "");
            // This blocks until the read finishes, and a missing entry becomes empty text.
            Password.Text = SecureStorage.GetAsync("Password").Result ?? "";

            HostName.Completed += (sender, e) => {
                UserName.Focus();
            };

            UserName.Completed += (sender, e) => {
                Password.Focus();
            };

            Password.Completed += (sender, e) => {
                vm.SubmitCommand.Execute(null);
            };

        }

        protected override void OnAppearing()
        {
            if (App.global.firstLogin)
            {
                // On a first login, submission happens automatically only when all three fields
                // are filled.
                if (!string.IsNullOrEmpty(HostName.Text) &&
                    !string.IsNullOrEmpty(UserName.Text) &&
                    !string.IsNullOrEmpty(Password.Text))
                {
                    ((LoginViewModel)BindingContext).SubmitCommand.Execute(null);
                }
            }
        }
    }
}
