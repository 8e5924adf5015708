/*
 * Builds an unnamed-in-code page with a set title and no navigation bar, then loads its layout
 * from the paired XAML markup.
 */
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Essentials;

using RenleVia.V5.Views;
using RenleVia.V5.ViewModels;
using RenleVia.V5.Controls;

namespace RenleVia.V5.Views
{
    [DesignTimeVisible(false)]
    public partial class AboutPage2 : ContentPage
    {
        public AboutPage2()
        {
            Title = "Hakkında";
            NavigationPage.SetHasNavigationBar(this, false);
            InitializeComponent();
        }
    }
}
