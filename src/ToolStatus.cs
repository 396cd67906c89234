/*
 * Holds shared names, a COM declaration for taskbar progress, and the enums for update results,
 * stages, UI state and button styles.
 */
using System;
using System.Windows.Forms;

namespace L2Update
{
    /// <summary>
    /// File and folder names relative to the install folder; Program joins TempDir and SettingsFile
    /// onto it.
    /// </summary>
    public static class Names
    {
        public const string TempDir = ".l2update";
        public const string SettingsFile = "updater.ini";
        public const string LogFile = "updater.log";
        public const string ConfigFile = "config.xml";
        public const string ProbeFile = "probe.bin";
    }

    /// <summary>
    /// Calls bind by vtable slot, not by name, so the methods must be declared in the same order as
    /// the native interface, with none skipped before the last one used.
    /// </summary>
    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf")]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ITaskbarList3
    {
        void HrInit();
        void AddTab(IntPtr hwnd);
        void DeleteTab(IntPtr hwnd);
        void ActivateTab(IntPtr hwnd);
        void SetActiveAlt(IntPtr hwnd);
        void MarkFullscreenWindow(IntPtr hwnd, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Bool)] bool fullscreen);
        void SetProgressValue(IntPtr hwnd, ulong completed, ulong total);
        void SetProgressState(IntPtr hwnd, int flags);
    }

    /// <summary>
    /// RunHeadless gives exit code 0 for UpToDate, Updated and UpdaterCurrent and relaunches on
    /// Restart; any other value gives exit code 1.
    /// </summary>
    enum Outcome { None, UpToDate, Updated, Partial, Canceled, Failed, Restart, UpdaterCurrent, Available }
    enum Stage { Idle, Config, SelfUpdate, Mirrors, Manifest, Checking, Downloading, Finished }
    enum UiState { Idle, Busy, Ready, Failed }

    enum BtnKind { Nav, Win, Lang, Row, Primary, Check, FootBtn, FootCheck, FootLink, Social, Item,
        ModalPrimary, ModalSecondary, ModalClose, Chip, Step, ModRow, SetCheck, Folder }
}
