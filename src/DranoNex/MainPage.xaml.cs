/*
 * Makes the back button replace the registered host page's content with an admin page built on the
 * shared admin gate.
 */
using Microsoft.Maui.Controls;
using DranoNex.Services;
using DranoNex.Views;
using DranoNex.Views.Admin;

namespace DranoNex;

public partial class MainPage : ContentPage
{
	public MainPage()
	{
		InitializeComponent();
        BackButton.Clicked += (_, __) =>
        {
            var host = AdminGate.Current.Host;
            // Clicks do nothing while no host page is registered.
            if (host is null) return;
            var page = new AdminPage(AdminGate.Current, host);
            NavigationPage.SetHasNavigationBar(page, false);
            host.Content = page;
        };
    }
}
