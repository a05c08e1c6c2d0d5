using System;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace PCController;

/// <summary>
/// Denies terminate access to this process in its own security descriptor, so a user cannot end
/// it from Task Manager; the original descriptor is put back before a chosen exit.
/// </summary>
public static class ProcessProtection
{
    private const int DACL_SECURITY_INFORMATION = 0x00000004;
    private const int PROCESS_TERMINATE = 0x0001;
    private static byte[]? _originalDescriptor;

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetKernelObjectSecurity(IntPtr handle, int securityInformation, [Out] byte[]? descriptor, uint length, out uint lengthNeeded);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetKernelObjectSecurity(IntPtr handle, int securityInformation, byte[] descriptor);

    public static void EnableProtection()
    {
        try
        {
            var process = GetCurrentProcess();
            // This first call only reports the required size; its failure is expected and is not
            // checked.
            GetKernelObjectSecurity(process, DACL_SECURITY_INFORMATION, null, 0, out var needed);
            var original = new byte[needed];
            if (!GetKernelObjectSecurity(process, DACL_SECURITY_INFORMATION, original, needed, out _))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());

            var descriptor = new RawSecurityDescriptor(original, 0);
            descriptor.DiscretionaryAcl ??= new RawAcl(GenericAcl.AclRevision, 1);
            // The deny entry goes in at index 0, ahead of any allow entry, and the Everyone SID
            // makes it cover every user.
            descriptor.DiscretionaryAcl.InsertAce(0, new CommonAce(AceFlags.None, AceQualifier.AccessDenied,
                PROCESS_TERMINATE, new SecurityIdentifier(WellKnownSidType.WorldSid, null), false, null));
            var protectedBytes = new byte[descriptor.BinaryLength];
            descriptor.GetBinaryForm(protectedBytes, 0);
            if (!SetKernelObjectSecurity(process, DACL_SECURITY_INFORMATION, protectedBytes))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            // The original is kept only after the new descriptor has been applied, so
            // DisableProtection does nothing when enabling failed.
            _originalDescriptor = original;
            Logger.LogInfo(nameof(ProcessProtection), "Process protection enabled");
        }
        catch (Exception ex)
        {
            // A failure is only logged, and the process keeps running without this protection.
            Logger.LogWarning(nameof(ProcessProtection), "Could not enable process protection", ex.Message);
        }
    }

    /// <summary>Gives terminate access back; nothing to do when protection never took.</summary>
    public static void DisableProtection()
    {
        if (_originalDescriptor == null)
            return;
        try
        {
            if (!SetKernelObjectSecurity(GetCurrentProcess(), DACL_SECURITY_INFORMATION, _originalDescriptor))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            // Cleared only on success, so a failed restore can be tried again.
            _originalDescriptor = null;
            Logger.LogInfo(nameof(ProcessProtection), "Process protection disabled");
        }
        catch (Exception ex)
        {
            Logger.LogWarning(nameof(ProcessProtection), "Could not disable process protection", ex.Message);
        }
    }
}
