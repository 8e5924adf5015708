/*
 * Shows an error as the page's alert with one cancel button and returns the alert's task.
 */
using System.Threading.Tasks;
using Xamarin.Forms;

namespace RenleVia.V5.Utils
{
    public static class Utils
    {
        public static Task ShowError(Page page, string title, string message, string cancel)
        {
            return page.DisplayAlert(title, message, cancel);
        }
    }
}
