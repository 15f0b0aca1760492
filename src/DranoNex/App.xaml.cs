/*
 * Starts the app on the main page, then registers that page as the shared admin gate's host.
 */
using Microsoft.Maui.Controls;

namespace DranoNex
{
    public partial class App : Application
    {
        public App()
        {
            InitializeComponent();
            MainPage = new MainPage();
            Services.AdminGate.Current.Host = (ContentPage)MainPage;
        }
    }
}
