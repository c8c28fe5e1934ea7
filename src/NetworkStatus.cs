/*
 * Reports internet access as true, false or null: false when no network interface is up, otherwise
 * the answer of a COM object made from a fixed CLSID, null if that query fails.
 */
using System;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace Melronex.Browser;

public static class NetworkStatus
{
    public static bool? HasInternet()
    {
        if (!NetworkInterface.GetIsNetworkAvailable()) return false;
        // Declared outside the try so the finally block can release the COM object even when the
        // query throws.
        object? list = null;
        try
        {
            list = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B"))!);
            return (bool)((dynamic)list!).IsConnectedToInternet;
        }
        catch { return null; }
        finally { if (list != null && Marshal.IsComObject(list)) Marshal.FinalReleaseComObject(list); }
    }
}
