using Sistemainventario.Data;
using Sistemainventario.Helpers;

namespace Sistemainventario.Views;

public partial class TrialExpiredPage : ContentPage
{
    public TrialExpiredPage(Database database)
    {
        InitializeComponent();
        // ID del equipo, el mismo que muestra el panel de licencia
        LblHardwareId.Text = HardwareHelper.GetMachineId();
    }
}
