/*
 * Logs the Windows session-end messages and lets every message through unchanged, since
 * PreFilterMessage returns false in all cases, so shutdown and logoff are not blocked.
 */
using System.Windows.Forms;

namespace PCController;

public class TerminationMessageFilter : IMessageFilter
{
    private const int WM_QUERYENDSESSION = 0x0011;
    private const int WM_ENDSESSION = 0x0016;

    public bool PreFilterMessage(ref Message m)
    {
        if (m.Msg == WM_QUERYENDSESSION || m.Msg == WM_ENDSESSION)
        {
            Logger.LogInfo("TerminationMessageFilter", "System shutdown allowed", $"Message: {m.Msg}");
            return false;
        }
        return false;
    }
}
