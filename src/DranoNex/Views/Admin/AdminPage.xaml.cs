/*
 * An admin view whose constructor only loads its XAML layout.
 */
using DranoNex.Services;

namespace DranoNex.Views.Admin;

public partial class AdminPage : ContentView
{
    public AdminPage(AdminGate gate, ContentPage host)
    {
        InitializeComponent();
    }
}
