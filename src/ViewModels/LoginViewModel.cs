/*
 * Backs the login form. OnSubmit encrypts the entered password in URL-encoded form, adds a prefix,
 * and passes it with the host and user name to App.connect.Connect. On success the host and user
 * name are stored through App.global, the password goes to SecureStorage, and AppShell becomes the
 * main page. On a rejected login or any exception, the message goes to DisplayInvalidLoginPrompt.
 */
using System;
using System.Windows.Input;

using RenleVia.V5.Services;
using RenleVia.V5.Utils;

using Xamarin.Essentials;
using Xamarin.Forms;

namespace RenleVia.V5.ViewModels
{
    public class LoginViewModel : BaseViewModel
    {
        public string HostName { get { return hostName; } set { hostName = value; } }
        public string UserName { get { return username; } set { username = value; } }
        public string Password { get { return password; } set { password = value; } }
       
        public ICommand SubmitCommand { get; protected set; }
        /// <summary>
        /// The view must assign this before a login can fail; otherwise OnUnSuccessLogin throws
        /// NullReferenceException.
        /// </summary>
        public Action<string> DisplayInvalidLoginPrompt;

        private string hostName;
        private string username;
        private string password;

        public LoginViewModel()
        {
            SubmitCommand = new Command(OnSubmit);
        }

        public void OnSubmit()
        {
            try
            {
                string Message = "";

                // The URL-encoded form is required because Connect inserts the password into the
                // query string without escaping it again.
                string aesEnc = "_htmlSafe_" + Encryptor.Aes256Encrypt(password, true);
                if (App.connect.Connect(hostName, username, aesEnc, ref Message ))
                {
                    OnSuccessLogin();
                }
                else
                {
                    OnUnSuccessLogin(Message);
                }
            }
            catch (Exception ex)
            {
                OnUnSuccessLogin(ex.Message);
            }
        }

        private void OnSuccessLogin()
        {
            App.global.Set("HostName", HostName);
            App.global.Set("UserName", UserName);
            // The password is kept in SecureStorage instead of Properties, and any "Password" key
            // is removed from Properties before they are saved.
            SecureStorage.SetAsync("Password", Password);
            Application.Current.Properties.Remove("Password");
            Application.Current.SavePropertiesAsync();

            // Clears the first-login flag, then replaces the whole page stack with the shell, so
            // the login page cannot be reached by going back.
            App.global.firstLogin = false;

            Application.Current.MainPage = new AppShell();
        }

        private void OnUnSuccessLogin(string message)
        {
            DisplayInvalidLoginPrompt(message);
        }
    }
}
