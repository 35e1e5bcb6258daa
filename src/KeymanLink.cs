/*
 * Wraps keyman32.dll and a few Win32 calls so managed code can detect whether the keyboard program
 * is running, start it, list its installed keyboards, read the active one, and switch the focused
 * window to a named keyboard. Detection is a window lookup by title. Starting reads an install
 * root from the registry and launches the executable. Initialize fills the shared Keyboards array
 * through a two-call query into unmanaged memory and sets Initialized. The name, ID,
 * active-keyboard and selection methods each call Initialize first and throw KeymanLinkException
 * when it returns false.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Runtime.InteropServices;

namespace KeymanLink
{

    public class KeymanLink
    {

        /// <summary>
        /// Thrown by the lookup and selection methods when Initialize returns false, which happens
        /// when the program's window is absent or a list query fails.
        /// </summary>
        public class KeymanLinkException : ApplicationException
        {

            public KeymanLinkException()
            {
            }

            public KeymanLinkException(string message) : base(message)
            {
            }

            public KeymanLinkException(string message, Exception inner) : base(message, inner)
            {
            }
        }

        /// <summary>
        /// Immutable pair of a keyboard's display name and numeric ID, built from one KEYBOARDINFO
        /// entry.
        /// </summary>
        public class KeymanKeyboard
        {

            private string FKbdName;
            private int FID;

            public string KbdName
            {
                get
                {
                    return FKbdName;
                }
            }

            /// <summary>
            /// The int ID is exposed as a string, so KeymanID and ActiveKeymanKeyboard convert it
            /// back to a number before using or comparing it.
            /// </summary>
            public string ID
            {
                get
                {
                    return Conversions.ToString(FID);
                }
            }

            public KeymanKeyboard(string AKbdName, int AID)
            {
                FKbdName = AKbdName;
                FID = AID;
            }

        }

        /// <summary>
        /// Set only after a nonempty keyboard list has been built; ForceReload clears it so the
        /// next Initialize queries the DLL again.
        /// </summary>
        private bool Initialized;
        /// <summary>
        /// Stays null until Initialize first succeeds against a running program, and keeps the
        /// order of the DLL's list.
        /// </summary>
        public KeymanKeyboard[] Keyboards;

        /// <summary>
        /// Checks Initialized first because Keyboards is still null when the program was not
        /// running at construction.
        /// </summary>
        public object KeyboardCount
        {
            get
            {
                if (!Initialized)
                    return 0;
                else
                {
                    // Upper bound plus one; a 3-entry array has bound 2, so the count is 3.
                    return checked(Keyboards.GetUpperBound(0) + 1);
                }
            }
        }

        public bool KeymanOn()
        {
            string wName = "Keyman50";

            // Running is judged by whether a top-level window with exactly this title exists; a
            // zero handle means none was found.
            return KeymanLink_Windows.FindWindow(null, ref wName) != 0;
        }

        /// <summary>
        /// Loading is attempted at once but cannot fail construction; when the program is absent,
        /// Initialize just returns false and later calls retry.
        /// </summary>
        public KeymanLink()
        {
            Initialized = false;
            Initialize();
        }

        /// <summary>
        /// Returns 60, 50 or 0 as a boxed value and writes the matching executable path, or an
        /// empty string, into Path.
        /// </summary>
        public object GetKeymanVersion(ref object Path)
        {
            string keymanPath;
            // The 6.0 registry root is probed first, so when both versions are installed the 6.0
            // path wins.
            string rootPath = KeymanLink_Windows.GetRegStringValue(KeymanLink_Windows.HKLM, "SOFTWARE\\Tavultesoft\\keyman\\6.0", "root path");

            if (Operators.CompareString(rootPath, "", false) != 0)
            {
                // The root is joined directly to the file name, so this only finds the file when
                // the stored path ends in a separator.
                keymanPath = rootPath + "keyman.exe";

                // Dir returns an empty string when no file matches, so a registry entry for a
                // removed install falls through to the next check.
                if (Operators.CompareString(FileSystem.Dir(keymanPath), "", false) != 0)
                {
                    Path = keymanPath;
                    return 60;
                }
            }

            rootPath = KeymanLink_Windows.GetRegStringValue(KeymanLink_Windows.HKLM, "SOFTWARE\\Tavultesoft\\keyman\\5.0", "root path");

            if (Operators.CompareString(rootPath, "", false) != 0)
            {
                keymanPath = rootPath + "keyman.exe";

                if (Operators.CompareString(FileSystem.Dir(keymanPath), "", false) != 0)
                {
                    Path = keymanPath;
                    return 50;
                }
            }

            Path = "";

            return 0;
        }

        /// <summary>
        /// Returns true at once if the program is already running; otherwise launches it only for
        /// version 60, polls for its window, then reloads the keyboard list.
        /// </summary>
        public bool StartKeyman()
        {
            string keymanPath = default;
            int w;

            bool b;

            b = KeymanOn();
            if (b)
                return true;
            else
            {
                object path = keymanPath;
                object version = this.GetKeymanVersion(ref path);

                keymanPath = Conversions.ToString(path);

                // A 5.0 install and no install both end here with false, because only a version 60
                // result goes on to be launched.
                b = Operators.ConditionalCompareObjectNotEqual(version, 60, false);
                if (b)
                    return false;
                else
                {
                    // Shell returns the new process ID, so zero is treated as a failed launch.
                    b = Interaction.Shell(keymanPath, AppWinStyle.MinimizedFocus) == 0;
                    if (b)
                        return false;
                    else
                    {
                        System.Threading.Thread.Sleep(500);

                        // w counts waited milliseconds: checks run at w = 500, 1000 … 5000, ten in
                        // all, so with the first sleep the wait before giving up is about 5.5
                        // seconds.
                        w = 500;
                        while (w <= 5000)
                        {

                            b = KeymanOn();
                            if (b)
                            {
                                // The window can exist before the program answers list queries;
                                // the extra pause gives it time before Initialize reads the
                                // keyboards.
                                System.Threading.Thread.Sleep(2500);
                                return Initialize();
                            }
                            System.Threading.Thread.Sleep(500);
                            w = checked(w + 500);
                        }
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Returns false when the window is absent or a DLL list call returns zero; otherwise
        /// leaves Keyboards filled and returns true, reusing an earlier load unless ForceReload is
        /// set.
        /// </summary>
        public bool Initialize(bool ForceReload = false)
        {

            int count;
            KeymanLink_API.KEYBOARDINFO[] kbds;

            bool b;

            if (ForceReload)
                Initialized = false;

            b = !KeymanOn();
            if (b)
                return false;
            else
            {
                b = Initialized;
                if (b)
                    return true;
                else
                {
                    count = 0;
                    // The first call passes a null buffer, so the DLL only writes the number of
                    // entries into count.
                    b = KeymanLink_API.Keyman_BuildKeyboardList2(0, ref count) == 0;
                    if (b)
                        return false;
                    else
                    {
                        // An empty list gives an empty array and true, but Initialized stays
                        // false, so KeyboardCount reports 0 and each later call queries the DLL
                        // again.
                        if (count == 0)
                        {
                            Keyboards = new KeymanKeyboard[0];
                            return true;
                        }
                        else
                        {
                            Keyboards = new KeymanKeyboard[count];

                            kbds = new KeymanLink_API.KEYBOARDINFO[count];

                            // Unmanaged buffer sized for count native structs, e.g. 3 entries of N
                            // bytes need 3N bytes; it is freed on both the failure and the success
                            // path below.
                            IntPtr mem = Marshal.AllocHGlobal(checked(Marshal.SizeOf(typeof(KeymanLink_API.KEYBOARDINFO)) * count));

                            b = KeymanLink_API.Keyman_BuildKeyboardList(mem, ref count) == 0;

                            if (b)
                            {
                                Marshal.FreeHGlobal(mem);
                                return false;
                            }
                            else
                            {

                                IntPtr kbdptr = mem;

                                for (int j = 0; j < count; j++)
                                {

                                    // Each entry's address is the buffer start plus j struct
                                    // sizes, so entry 2 begins two struct lengths in.
                                    kbdptr = (IntPtr)checked(mem.ToInt64() + (Marshal.SizeOf(typeof(KeymanLink_API.KEYBOARDINFO)) * j));

                                    kbds[j] = (KeymanLink_API.KEYBOARDINFO)Marshal.PtrToStructure(kbdptr, typeof(KeymanLink_API.KEYBOARDINFO));
                                }

                                // Freed only after every entry has been copied into kbds, which
                                // the name loop below reads instead of the buffer.
                                Marshal.FreeHGlobal(mem);

                                // Now to get the names.
                                for (int i = 0; i < count; i++)
                                {

                                    string kbdname;
                                    kbdname = "";

                                    // A nonzero pKeyboard gives the name through GetSystemStore.
                                    // Otherwise the name comes from the fixed character array
                                    // copied with the entry, ended at its NUL padding.
                                    int intfstore = kbds[i].pKeyboard;
                                    if (intfstore != 0)
                                        kbdname = KeymanLink_API.GetSystemStore(intfstore, KeymanLink_API.TSS_NAME);
                                    else
                                    {
                                        kbdname = new string(kbds[i].KbdName).TrimEnd('\0');
                                    }

                                    // Keyboards keeps the DLL's order, so the positions here are
                                    // the ones KeyboardName indexes.
                                    Keyboards[i] = new KeymanKeyboard(kbdname, kbds[i].KeymanID);
                                }

                                // Set last, so a failure in any earlier step makes the next call
                                // reload from scratch.
                                Initialized = true;

                                return true;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// With an empty name or Enable false, the focused window is switched to no keyboard;
        /// otherwise it is switched to the named one.
        /// </summary>
        public void SelectKeymanKeyboard(string pKbdName = "", bool Enable = true)
        {

            bool b;

            b = Initialize();
            if (b)
            {
                b = Operators.CompareString(pKbdName, "", false) == 0 || !Enable;
                if (b)
                    KeymanLink_Windows.PostMessage(KeymanLink_Windows.GetFocus(), KeymanLink_API.wm_kmselectlang, KeymanLink_API.skKeymanID, KeymanLink_API.KEYMANID_NONKEYMAN);
                else
                {
                    // An unknown name makes KeymanID return KEYMANID_NONKEYMAN, which acts like
                    // deselecting. The message is posted to the calling thread's focus window, so
                    // this returns before the switch takes effect.
                    KeymanLink_Windows.PostMessage(KeymanLink_Windows.GetFocus(), KeymanLink_API.wm_kmselectlang, KeymanLink_API.skKeymanID, KeymanID(pKbdName));
                }
            }
            else
            {
                throw new KeymanLinkException("Keyman could not be initialized");
            }
        }

        /// <summary>
        /// Returns the name at a zero-based position in Keyboards, or an empty string when the
        /// position is outside the array.
        /// </summary>
        public string KeyboardName(int KeybdNo)
        {
            string name = "";

            bool b;

            b = Initialize();
            if (b)
            {
                if (KeybdNo >= Keyboards.GetLowerBound(0) & KeybdNo <= Keyboards.GetUpperBound(0))
                    name = Keyboards[KeybdNo].KbdName;
            }
            else
            {
                throw new KeymanLinkException("Keyman could not be initialized");
            }

            return name;

        }

        /// <summary>
        /// Binary, case-sensitive match on the exact name; returns the first match's ID, or
        /// KEYMANID_NONKEYMAN when none matches.
        /// </summary>
        public int KeymanID(string KbdName)
        {

            bool b;

            b = Initialize();
            if (b)
            {
                for (int i = Keyboards.GetLowerBound(0); i <= Keyboards.GetUpperBound(0); i++)
                {
                    if (Operators.CompareString(Keyboards[i].KbdName, KbdName, false) == 0)
                        return Conversions.ToInteger(Keyboards[i].ID);
                }
            }
            else
            {
                throw new KeymanLinkException("Keyman could not be initialized");
            }

            return KeymanLink_API.KEYMANID_NONKEYMAN;
        }

        /// <summary>
        /// Asks the DLL for the active ID and maps it back to a loaded entry; returns null when no
        /// keyboard is active or when the ID is not in Keyboards.
        /// </summary>
        public KeymanKeyboard ActiveKeymanKeyboard()
        {

            KeymanKeyboard result = default;

            int kbdID;

            bool b;

            b = Initialize();
            if (b)
            {
                kbdID = KeymanLink_API.GetActiveKeymanID();

                b = kbdID != KeymanLink_API.KEYMANID_NONKEYMAN;
                if (b)
                {
                    for (int i = Keyboards.GetLowerBound(0); i <= Keyboards.GetUpperBound(0); i++)
                    {
                        // The stored ID is a string, so it is converted back to a number before
                        // comparing.
                        if (kbdID == Conversions.ToDouble(Keyboards[i].ID))
                        {
                            result = Keyboards[i];
                            break;
                        }
                    }
                }
                else
                {
                    result = null;
                }
            }
            else
            {
                throw new KeymanLinkException("Keyman could not be initialized");
            }

            return result;
        }

        /// <summary>
        /// P/Invoke declarations into keyman32.dll and the constants passed to them.
        /// </summary>
        private sealed class KeymanLink_API
        {

            /// <summary>
            /// Registering the message in the static constructor ensures wm_kmselectlang is set
            /// before the first post. RegisterWindowMessage gives the same number to every caller
            /// that registers the same name.
            /// </summary>
            static KeymanLink_API()
            {
                string messageName = RWM_KMSELECTLANG;
                wm_kmselectlang = KeymanLink_Windows.RegisterWindowMessage(ref messageName);
            }

            // Struct of KeymanID and keyboard name

            public struct KEYBOARDINFO
            {

                /// <summary>
                /// Field order and sizes must match the native struct, because entries are copied
                /// from unmanaged memory by fixed offsets.
                /// </summary>
                public int KeymanID;
                public int HotKey;
                public int KeyboardID;

                /// <summary>
                /// Inline fixed array of 256 characters; the unused tail is NUL padding, which
                /// Initialize trims.
                /// </summary>
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
                public char[] KbdName;
                public int pKeyboard;
                public int nIMDLLs;
                public int IMDLLs;
            }

            public static int wm_kmselectlang;
            public const string RWM_KMSELECTLANG = "WM_KMSELECTLANG";
            /// <summary>
            /// Marks "no keyboard": compared against GetActiveKeymanID's result and posted to
            /// deselect.
            /// </summary>
            public const int KEYMANID_NONKEYMAN = -1;

            public const int TSS_NAME = 7;
            public const int skKeymanID = 1;

            /// <summary>
            /// Same native entry point as Keyman_BuildKeyboardList, but taking an int, so the
            /// count-only call can pass 0 as a null buffer.
            /// </summary>
            [DllImport("keyman32.dll", EntryPoint = "Keyman_BuildKeyboardList", SetLastError = true)]
            public static extern int Keyman_BuildKeyboardList2(int pKbdInfo, ref int pCount);
            [DllImport("keyman32.dll", SetLastError = true)]
            public static extern int Keyman_BuildKeyboardList(IntPtr pKbdInfo, ref int pCount);
            /// <summary>
            /// The native string result is marshalled back as a Unicode managed string.
            /// </summary>
            [DllImport("keyman32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern string GetSystemStore(int pKeybd, int Index);
            [DllImport("keyman32.dll", SetLastError = true)]
            public static extern int GetActiveKeymanID();
        }

        /// <summary>
        /// Minimal Win32 window, message and registry declarations, plus a helper that reads one
        /// registry string value.
        /// </summary>
        private sealed class KeymanLink_Windows
        {

            // Structures

            public struct SECURITY_ATTRIBUTES
            {
                public int nLength;
                public int lpSecurityDescriptor;
                public bool bInheritHandle;
            }

            // Windows API - does not include everything but just what we need in here...

            // Registry routines

            public const int HKROOT = -2147483648;
            public const int HKCU = -2147483647;
            public const int HKLM = -2147483646;

            public const int REG_SZ = 1;
            public const int KEY_READ = 131097;

            // Windows Routines

            [DllImport("Kernel32", SetLastError = true)]
            public static extern int Sleep(int mSec);
            [DllImport("Kernel32", SetLastError = true)]
            public static extern int lstrcpyW([MarshalAs(UnmanagedType.VBByRefStr)] ref string lpString1, [MarshalAs(UnmanagedType.VBByRefStr)] ref string lpString2);
            [DllImport("Kernel32", SetLastError = true)]
            public static extern int lstrlenW([MarshalAs(UnmanagedType.VBByRefStr)] ref string lpString1);

            [DllImport("User32", EntryPoint = "FindWindowA", SetLastError = true)]
            public static extern int FindWindow(string clName, [MarshalAs(UnmanagedType.VBByRefStr)] ref string wName);
            [DllImport("User32", EntryPoint = "RegisterWindowMessageA", SetLastError = true)]
            public static extern int RegisterWindowMessage([MarshalAs(UnmanagedType.VBByRefStr)] ref string MessageID);
            [DllImport("User32", SetLastError = true)]
            public static extern int GetFocus();
            [DllImport("User32", EntryPoint = "PostMessageA", SetLastError = true)]
            public static extern int PostMessage(int hWnd, int Msg, int wParam, int lParam);

            // Registry routines

            [DllImport("advapi32.dll", SetLastError = true)]
            public static extern int RegCloseKey(int hKey);

            [DllImport("advapi32.dll", EntryPoint = "RegOpenKeyExA", SetLastError = true)]
            public static extern int RegOpenKeyEx(int hKey, [MarshalAs(UnmanagedType.VBByRefStr)] ref string lpSubKey, int ulOptions, int samDesired, ref int phkResult);
            [DllImport("advapi32.dll", EntryPoint = "RegQueryValueExA", SetLastError = true)]
            public static extern int RegQueryValueExString(int hKey, [MarshalAs(UnmanagedType.VBByRefStr)] ref string lpValueName, int lpReserved, ref int lpType, System.Text.StringBuilder lpData, ref int lpcbData);

            /// <summary>
            /// Returns the value's text, or Deflt when the key cannot be opened, the query fails,
            /// or the value is not REG_SZ.
            /// </summary>
            public static string GetRegStringValue(int HKeyBase, string KeyString, string ValueName, string Deflt = "")
            {
                int hKey = default, valType = default;
                string result;
                System.Text.StringBuilder buffer;

                if (Operators.CompareString(Deflt, "", false) == 0)
                    result = "";
                else
                {
                    result = Deflt;
                }

                if (RegOpenKeyEx(HKeyBase, ref KeyString, 0, KEY_READ, ref hKey) == 0)
                {
                    // The buffer has a capacity of 512, and size passes that capacity in. The call
                    // rewrites size with the actual length, so a longer value makes the query fail
                    // and the default is kept.
                    buffer = new System.Text.StringBuilder(512);
                    int size = buffer.Capacity;

                    int status = RegQueryValueExString(hKey, ref ValueName, 0, ref valType, buffer, ref size);

                    // The key is closed before the status is examined, so it is released whether
                    // or not the query succeeded.
                    RegCloseKey(hKey);

                    // Other value types, such as expandable strings, leave the default in place.
                    if (status == 0 && valType == REG_SZ)
                        result = buffer.ToString();
                }

                return result;
            }
        }
    }
}
