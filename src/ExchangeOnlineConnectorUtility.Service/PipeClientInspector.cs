/*
 * Finds the process on the other end of a named pipe and reads the signer certificate embedded in
 * its executable. GetClientCertificateFromPipe chains the two steps: pipe handle to process id
 * through kernel32, process id to main module path, path to certificate. Both helpers log a fatal
 * message and return an empty path or null instead of throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace ExchangeOnlineConnectorUtility.Service;
public static class PipeClientInspector
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(IntPtr pipeHandle, out uint clientProcessId);

    public static string GetClientExecutablePath(IntPtr pipeHandle)
    {
        // False here means the OS could not report a client process for this handle.
        if (!GetNamedPipeClientProcessId(pipeHandle, out uint processId))
        {
            Program.Logger.LogFatal("Could not retrieve process id from pipe handle!");
            return string.Empty;
        }

        using (var proc = Process.GetProcessById((int)processId))
        {
            // A process with no readable main module yields an empty path.
            return proc.MainModule?.FileName ?? string.Empty;
        }
    }

    public static X509Certificate2 GetSignerCertificate(string exePath)
    {
        // An empty path from GetClientExecutablePath also ends here, because File.Exists returns
        // false for an empty string.
        if (!File.Exists(exePath))
        {
            Program.Logger.LogFatal("Executable not found: " + exePath);
            return null;
        }

        try
        {
            // An unsigned file makes this throw; the catch below turns that into null.
            X509Certificate cert = X509Certificate.CreateFromSignedFile(exePath);
            return new X509Certificate2(cert);
        }
        catch (Exception ex)
        {
            Program.Logger.LogFatal("[Error] Failed to load signer certificate: " + ex.Message);
            return null;
        }
    }

    public static X509Certificate2 GetClientCertificateFromPipe(IntPtr pipeHandle)
    {
        string clientPath = GetClientExecutablePath(pipeHandle);
        // Null covers every failure along the chain, so callers cannot tell which step failed.
        return GetSignerCertificate(clientPath);
    }
}
