/*
 * Wraps a native camera capture library for a Windows Forms program and starts that program. The
 * extern declarations map the library's exports, and the helper methods below them move strings,
 * settings and colours across the native boundary: they pass UTF-16 buffers of 260 chars for the
 * library to fill, or unmanaged copies of managed strings, which they free after the call. Main
 * stops a second instance from starting. It then points the working directory at the executable's
 * folder, runs the main form, and restores the launch directory once the form closes.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Security;
using System.Windows.Forms;
using System.Drawing;

/// <summary>
/// Holds the native imports for the capture library and the startup entry point. Every import but
/// OutputDebugString uses the cdecl convention, so the caller cleans the stack.
/// </summary>
internal class Module1
{
    /// <summary>
    /// The font name is passed as an unmanaged pointer. SetBlendFont allocates it and frees it
    /// around this call.
    /// </summary>
    [DllImport("iecCam.dll",
        EntryPoint = "iecSetBlendFont",
        CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Auto)]
    public static extern void iecSetBlendFont(IntPtr pszName, Int32 lHeight, Int32 nStyle, UInt32 nColor);

    [DllImport("iecCam.dll",
        EntryPoint = "iecSetBlendText",
        CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Auto)]
    public static extern bool iecSetBlendText(IntPtr pszText, float fAlpha);

    [DllImport("iecCam.dll",
        EntryPoint = "iecSetBorderImage",
        CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Auto)]
    public static extern bool iecSetBorderImage(IntPtr pszImagePath, UInt32 nColorKey, float fAlpha);

    /// <summary>
    /// The key is a pinned managed string and the value is an unmanaged UTF-16 copy. SetINIValue
    /// sets up both.
    /// </summary>
    [DllImport("iecCam.dll",
        EntryPoint = "iecSetINIValue",
        CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Auto)]
    public static extern unsafe void iecSetINIValue(Char* pszKey, IntPtr pszValue);

    /// <summary>
    /// GetINIValue supplies pszValue as a 260-char stack buffer, counting the terminating null.
    /// </summary>
    [DllImport("iecCam.dll",
        EntryPoint = "iecGetINIValue",
        CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Auto)]
    public static extern unsafe void iecGetINIValue(Char* pszKey, Char* pszValue);

    [DllImport("iecCam.dll",
        EntryPoint = "iecGetFolder",
        CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Auto)]
    public static extern unsafe void iecGetFolder(Char* pszFolder);

    [DllImport("Kernel32.dll",
        EntryPoint = "GetSystemDefaultLangID",
        CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Auto)]
    public static extern UInt16 GetSystemDefaultLangID();

    [DllImport("iecCam.dll",
        EntryPoint = "iecSnapshot",
        CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Auto)]
    public static extern void iecSnapshot();

    [DllImport("iecCam.dll",
        EntryPoint = "ShowVideoSourceConfig",
        CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Auto)]
    public static extern void ShowVideoSourceConfig(IntPtr hWnd);

    [DllImport("iecCam.dll",
        EntryPoint = "iecInit",
        CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Auto)]
    public static extern bool iecInit(IntPtr hPreviewWnd, IntPtr hMsgWnd);

    [DllImport("iecCam.dll",
        EntryPoint = "IsAudioDeviceAlive",
        CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Auto)]
    public static extern bool IsAudioDeviceAlive();

    [DllImport("iecCam.dll",
        EntryPoint = "iecStartCapAudio",
        CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Auto)]
    public static extern bool iecStartCapAudio();

    [DllImport("iecCam.dll",
        EntryPoint = "iecPreview",
        CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Auto)]
    public static extern bool iecPreview();

    [DllImport("iecCam.dll",
        EntryPoint = "StopCapture",
        CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Auto)]
    public static extern bool StopCapture();

    [DllImport("iecCam.dll",
        EntryPoint = "iecStartCapVideo",
        CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Auto)]
    public static extern bool iecStartCapVideo(bool bAudio);

    [DllImport("iecCam.dll",
        EntryPoint = "SetVideoWindowPosition",
        CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Auto)]
    public static extern bool SetVideoWindowPosition(Int32 nX, Int32 nY, Int32 nWidth, Int32 nHeight);

    [DllImport("iecCam.dll",
        EntryPoint = "iecDisplayChange",
        CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Auto)]
    public static extern bool iecDisplayChange();

    [DllImport("iecCam.dll",
        EntryPoint = "iecDeviceChange",
        CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Auto)]
    public static extern Int32 iecDeviceChange(UInt32 wParam, Int32 lParam);

    [DllImport("iecCam.dll",
        EntryPoint = "NotifyWindowsProc",
        CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Auto)]
    public static extern void NotifyWindowsProc();

    /// <summary>
    /// Both results come back through pointers, so the caller must pass addresses of int locals.
    /// </summary>
    [DllImport("iecCam.dll",
        EntryPoint = "iecGetResolution",
        CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Auto)]
    public static extern unsafe void iecGetResolution(Int32* nWidth, Int32* nHeight);

    [DllImport("iecCam.dll",
        EntryPoint = "iecClose",
        CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Auto)]
    public static extern void iecClose();

    [DllImport("iecCam.dll",
        EntryPoint = "StopPreview",
        CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Auto)]
    public static extern bool StopPreview();

    [DllImport("iecCam.dll",
        EntryPoint = "iecSetBorderImageAlpha",
        CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Auto)]
    public static extern void iecSetBorderImageAlpha(float fAlpha);

    [DllImport("Kernel32.dll",
        EntryPoint = "OutputDebugString",
        CallingConvention = CallingConvention.StdCall,
        CharSet = CharSet.Auto)]
    public static extern void OutputDebugString(String lpOutputString);

    [DllImport("iecCam.dll",
        EntryPoint = "ShowAudioSourceConfig",
        CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Auto)]
    public static extern void ShowAudioSourceConfig(IntPtr hWnd);

    [DllImport("iecCam.dll",
        EntryPoint = "ShowAviConfig",
        CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Auto)]
    public static extern void ShowAviConfig(IntPtr hWnd);

    [DllImport("iecCam.dll",
        EntryPoint = "ShowAsfConfig",
        CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Auto)]
    public static extern void ShowAsfConfig(IntPtr hWnd);

    [DllImport("iecCam.dll",
        EntryPoint = "iecGetList",
        CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Auto)]
    public static extern unsafe Int32 iecGetList(Int32 nType, Char* pszDevList);

    /// <summary>
    /// SetLastError makes the marshaler save the Win32 error after each call for
    /// Marshal.GetLastWin32Error. SuppressUnmanagedCodeSecurity skips the runtime's security stack
    /// walk on every call.
    /// </summary>
    [DllImport("MSVCR80.dll",
        EntryPoint = "clock",
        CallingConvention = CallingConvention.Cdecl,
        SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int clock();

    /// <summary>
    /// Folds the system default language into one of five IDs, one per supported language group.
    /// For example, 3076 returns 1028, 5124 returns 2052, and any unlisted ID such as 1031 falls
    /// through to 1033.
    /// </summary>
    internal static ushort GetLangID()
    {
        UInt16 wLangID = GetSystemDefaultLangID();

        // Case labels that are stacked together share the first ID of their group as the result.
        switch (wLangID)
        {
            case 1028:	//chinese
            case 3076:
                return (1028);

            case 2052:	//chinese simple
            case 4100:
            case 5124:
                return (2052);

            case 1042:	//korean
            case 2066:
                return (1042);

            case 1041:	//japanese
                return (1041);
            default:
                break;
        }

        return (1033);	//english
    }

    /// <summary>
    /// Packs the colour as 0x00BBGGRR and drops alpha. With R=0x12, G=0x34 and B=0x56, tmp becomes
    /// 0x5600, then 0x563400, and nColor becomes 0x563412.
    /// </summary>
    internal static void SetBlendFont(System.Drawing.Font font, System.Drawing.Color color)
    {
        IntPtr pszName;
        uint nColor, tmp;
        tmp = ((uint)color.B) << 8;
        tmp = ((uint)color.G + tmp) << 8;
        nColor = (uint)color.R + tmp;

        pszName = Marshal.StringToHGlobalAuto(font.Name);
        // The casts truncate the size, so 10.5 points is sent as 10. The style is sent as its raw
        // FontStyle flag bits.
        iecSetBlendFont(pszName, (int)font.Size, (int)font.Style, nColor);
        // The pointer is valid only during the call above, since it is freed here.
        Marshal.FreeHGlobal(pszName);
    }

    /// <summary>
    /// Reads one setting of the capture library's INI file; a setting never saved reads as "".
    /// </summary>
    internal static unsafe string GetINIValue(string sKey)
    {
        // 260 chars are reserved on the stack. The buffer disappears when the method returns, so
        // the string is copied out first.
        Char* szValue = stackalloc Char[260];
        // Stack memory from stackalloc is not guaranteed to be zeroed. If the library writes
        // nothing, this null makes new string return "" instead of reading stray chars.
        szValue[0] = '\0';
        // Pinning stops the garbage collector from moving the key string during the native call.
        // The runtime keeps a null after a string's chars, so the key arrives terminated.
        fixed (Char* pszKey = sKey)
            iecGetINIValue(pszKey, szValue);
        return new string(szValue);
    }

    /// <summary>
    /// A numeric setting; one never saved reads as 0.
    /// </summary>
    internal static int GetINIInt(string sKey)
    {
        int n;
        // TryParse leaves n at 0 on failure. A stored "42" reads as 42, while a value like "abc"
        // also reads as 0.
        int.TryParse(GetINIValue(sKey), out n);
        return n;
    }

    internal static unsafe void SetINIValue(string sKey, string sValue)
    {
        // The value goes as UTF-16, the same width as the key.
        IntPtr pszValue = Marshal.StringToHGlobalUni(sValue);
        // The key is pinned only for the duration of the native call.
        fixed (Char* pszKey = sKey)
            iecSetINIValue(pszKey, pszValue);
        // The unmanaged value copy is freed right after the call, so its pointer is valid only
        // while iecSetINIValue runs.
        Marshal.FreeHGlobal(pszValue);
    }

    /// <summary>
    /// The folder that snapshots and recordings go to.
    /// </summary>
    internal static unsafe string GetFolder()
    {
        // The result ends at the first null char the library writes into the 260-char buffer.
        Char* szFolder = stackalloc Char[260];
        iecGetFolder(szFolder);
        return new string(szFolder);
    }

    [STAThread]
    internal static int Main(string[] args)
    {
        Process[] all_process;

        // The list includes this process itself, so more than one match means another process with
        // the same name is running. In that case Main returns 0 without showing any window.
        all_process = Process.GetProcessesByName
            (Process.GetCurrentProcess().ProcessName);
        if (all_process.Length > 1)
            return 0;


        string strDir = System.IO.Directory.GetCurrentDirectory();
        // Relative paths used while the form runs then resolve against the executable's folder,
        // however the program was launched.
        System.IO.Directory.SetCurrentDirectory(
            System.IO.Path.GetDirectoryName(System.Reflection
                .Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName));

        // Windows XP Visual Styles
        Application.EnableVisualStyles();
        // Windows Forms needs this call before the first window is created.
        Application.SetCompatibleTextRenderingDefault(false);
        // Run blocks until the main form closes.
        Application.Run(new lanvoBex.Form1());

        // Restores the directory the program was started from, undoing the change made before Run.
        System.IO.Directory.SetCurrentDirectory(strDir);

        return 0;
    }
}
