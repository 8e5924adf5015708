/*
 * Shows the login page at startup. Every 30 seconds it asks the connection for a work item count
 * and writes it as a red badge on the first toolbar item of the inbox page, but only while
 * IsActive is true. IsActive is set true on resume and false on sleep.
 */
using RenleVia.V5.ViewModels;
using RenleVia.V5.Views;
using System;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RenleVia.V5
{
	public partial class App : Application
	{
		public static PaperworkConnect connect = new PaperworkConnect();
		public static Global global = new Global();

		public static bool IsActive = false;

		private DateTime lastDate = DateTime.Now;

		public App ()
		{
			InitializeComponent();

			Plugin.Media.CrossMedia.Current.Initialize();

			MainPage = new LoginPage();
		}
		protected override void OnStart()
		{
			// Handle when your app starts
			Device.StartTimer(TimeSpan.FromSeconds(30), () =>
			{
				// The query start is three minutes before the previous tick, so windows overlap: a
				// tick after one at 10:00:00 queries from 09:57:00.
				var sDate = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff}", lastDate.AddMinutes(-3));
				lastDate = DateTime.Now;

				if (IsActive)
				{
					int iCount = 0;

					try
					{
						// Any failure leaves iCount at 0, so the badge then shows "0".
						iCount = App.connect.GetWorkItemCount(sDate);
					}
					catch (Exception) { }


					if (MainPage is AppShell)
                    {
                        var shellSection = Shell.Current?.CurrentItem?.CurrentItem;
                        // If the shell section is null, presentedPage is null and no badge is set.
                        var presentedPage = ((IShellSectionController)shellSection)?.PresentedPage;

                        if (presentedPage is PwInbox tabPage)
						{
							DependencyService.Get<Services.IToolbarItemBadgeService>().SetBadge(tabPage, tabPage.ToolbarItems.First(), $"{iCount}", Color.Red, Color.White);

						}
					}
				}
				
				return true; // True = Repeat again, False = Stop
			});
		}

		protected override void OnSleep()
		{
			// Handle when your app sleeps
			IsActive = false;
			base.SavePropertiesAsync();
		}

		protected override void OnResume()
		{
			// Handle when your app resumes
			IsActive = true;
		}
	}
}
