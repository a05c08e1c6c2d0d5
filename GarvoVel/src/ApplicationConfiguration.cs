using System.Windows.Forms;

namespace GarvoVel;

/// <summary>
/// The start-up settings that the .NET 6+ Windows Forms template generates, written out for
/// net48: visual styles on and compatible text rendering off, as the agent's Main does.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
