/*
 * Runs actions on the thread that owns the control given to Initialize: BeginOnUi queues the
 * action without waiting, and OnUi blocks until it finishes. Before Initialize, or once that
 * control is disposed, both run the action directly on the calling thread.
 */
using System;
using System.Windows.Forms;

namespace PCController;

/// <summary>Marshal actions from background threads onto the launcher UI thread.</summary>
public static class UiSync
{
    private static Control? _marshal;

    public static void Initialize(Control marshalControl) => _marshal = marshalControl;

    public static void BeginOnUi(Action action)
    {
        if (action == null) return;
        var marshal = _marshal;
        if (marshal == null || marshal.IsDisposed)
        {
            action();
            return;
        }

        // When already on the UI thread, the action runs inline instead of being queued behind the
        // current message.
        if (marshal.InvokeRequired)
            marshal.BeginInvoke(action);
        else
            action();
    }

    public static void OnUi(Action action)
    {
        if (action == null) return;
        var marshal = _marshal;
        if (marshal == null || marshal.IsDisposed)
        {
            action();
            return;
        }

        if (marshal.InvokeRequired)
            marshal.Invoke(action);
        else
            action();
    }
}
