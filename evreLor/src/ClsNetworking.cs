using System.ComponentModel;
using System.Runtime.InteropServices;

namespace evreLor;

public static class ClsNetworking
    {
    private const int UNIVERSAL_NAME_INFO_LEVEL = 1;
    private const int ERROR_MORE_DATA = 234;

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetGetUniversalName(string lpLocalPath, int dwInfoLevel, IntPtr lpBuffer, ref int lpBufferSize);

    /// <summary>
    /// The UNC path behind a mapped network drive, so "Z:\" gives "\\server\share\". Windows only.
    /// </summary>
    public static string GetUniversalName(string driveName)
        {
        int size = 0;
        int ret = WNetGetUniversalName(driveName, UNIVERSAL_NAME_INFO_LEVEL, IntPtr.Zero, ref size);
        if (ret != ERROR_MORE_DATA) throw new Win32Exception(ret);

        IntPtr buffer = Marshal.AllocHGlobal(size);
        try
            {
            ret = WNetGetUniversalName(driveName, UNIVERSAL_NAME_INFO_LEVEL, buffer, ref size);
            if (ret != 0) throw new Win32Exception(ret);
            //  UNIVERSAL_NAME_INFO holds a single pointer to the UNC string, which lies in the same buffer
            return Marshal.PtrToStringUni(Marshal.ReadIntPtr(buffer));
            }
        finally
            {
            Marshal.FreeHGlobal(buffer);
            }
        }
    }
