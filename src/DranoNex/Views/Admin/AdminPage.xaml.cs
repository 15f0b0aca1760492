using DranoNex.Services;

namespace DranoNex.Views.Admin;

public partial class AdminPage : ContentView
{
    readonly AdminGate gate;
    readonly ContentPage host;

    public AdminPage(AdminGate gate, ContentPage host)
    {
        InitializeComponent();
        this.gate = gate;
        this.host = host;
    }
}
