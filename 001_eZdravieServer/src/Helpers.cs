/*
 * Gathers small static utilities for the tray application: an OS version gate that queries ntdll
 * directly, a per-user warning dialog whose "do not show again" choice is stored as a registry
 * value under one confirmations key, and a reset that deletes that key. It also holds icon,
 * event-log and public-IP helpers. The warning dialog and its reset share only that registry key,
 * and the other helpers keep no state.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Ookii.Dialogs.WinForms;
using Microsoft.Win32;

namespace eZdravieServer
{
    internal static class Helpers
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Workaround za to, že nereagujú v .NETe 2015 a 8.1 vlastnosti VersionMajor a VersionMinor na WinServer 2016.
        /// </summary>
        [DllImport("ntdll.dll", SetLastError = true)]
        internal static extern UInt32 RtlGetVersion(ref OsVersionInfo versionInformation);

        /// <summary>
        /// Mirrors the native OSVERSIONINFOW layout field by field. The sequential layout and the
        /// Unicode 128-character fixed buffer must stay as they are for the native call to fill the
        /// fields correctly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct OsVersionInfo
        {
            internal uint OsVersionInfoSize;
            internal readonly uint MajorVersion;
            internal readonly uint MinorVersion;
            internal readonly uint BuildNumber;
            internal readonly uint PlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            private readonly string CSDVersion;
        }

        internal static string IsWindowsVersionOk()
        {
            Version minWinVersion = new Version(6, 3);

            // RtlGetVersion reads the structure size from the first field, so that field must be
            // set before the call. Here it is the marshalled size of this struct: five 4-byte
            // fields plus 128 UTF-16 chars, 276 bytes.
            OsVersionInfo OsVersionInfo = new OsVersionInfo { OsVersionInfoSize = (uint)Marshal.SizeOf(typeof(OsVersionInfo)) };
            RtlGetVersion(ref OsVersionInfo);
            // The actual version includes a build number but the minimum has only two parts, so
            // major and minor decide the result. For example, 6.2.9200 is lower than 6.3, while
            // 6.3.9600 or 10.0.x compare higher.
            Version actualWinVersion = new Version((int)OsVersionInfo.MajorVersion, (int)OsVersionInfo.MinorVersion, (int)OsVersionInfo.BuildNumber);

            // Returns the required minimum as text ("6.3") when the OS is too old and an empty
            // string otherwise, so callers test for emptiness rather than a bool.
            if (actualWinVersion.CompareTo(minWinVersion) < 0) return minWinVersion.ToString();
            return "";
        }

        /// <summary>
        /// Zobrazenie dialógového okna s informáciou pre používateľa.
        /// </summary>
        /// <param name="id">ID správy, ktoré je zároveň názvom flagu v registroch.</param>
        /// <param name="title">Názov dialógového okna.</param>
        /// <param name="content">Telo správy.</param>
        /// <param name="subId">Dodatočné číslo. Ak má používateľ povolené zobrazovanie, a toto číslo je v registroch iné, zobrazí sa mu to drobné okno aj tak.</param>
        internal static void WarnUserDlg(string id, string title, string content, string subId = "")
        {
            // OpenSubKey returns null when the key was never created, which means no warning was
            // ever dismissed, and the dialog is shown.
            using (RegistryKey warnedUsers = Registry.CurrentUser.OpenSubKey(SysTrayApp.registryPathConfirmations))
            {
                if (warnedUsers != null)
                {
                    object flag = warnedUsers.GetValue(id);
                    warnedUsers.Close();
                    // The dialog is skipped only when the stored value equals subId. For example,
                    // a stored "2" with a call passing "3" shows the warning again, so a changed
                    // message reappears for users who suppressed an older one.
                    if ((string)flag == subId) return;
                }
            }
            TaskDialog box = new TaskDialog();
            box.VerificationText = "Viac nezobrazovať";
            box.WindowTitle = title;
            box.Content = content;
            box.MainIcon = TaskDialogIcon.Warning;
            TaskDialogButton ok = new TaskDialogButton("Beriem na vedomie");
            box.Buttons.Add(ok);
            box.ShowDialog();
            // Only a checked verification box writes the flag. CreateSubKey opens or creates the
            // key, and storing the current subId keeps later calls with the same id and subId
            // silent.
            if (box.IsVerificationChecked)
            {
                using (RegistryKey warnedUsers = Registry.CurrentUser.CreateSubKey(SysTrayApp.registryPathConfirmations))
                {
                    warnedUsers.SetValue(id, subId, RegistryValueKind.String);
                    warnedUsers.Close();
                }
            }
        }

        internal static void WarnUserDlgReset()
        {
            try
            {
                // Removing the whole key clears every suppressed warning at once. The framework
                // throws ArgumentException when the key does not exist, which is treated as
                // nothing to reset.
                Registry.CurrentUser.DeleteSubKeyTree(SysTrayApp.registryPathConfirmations);
            }
            catch (ArgumentException ex)
            {
                logger.Debug(ex, "Registry confirmations key '{0}' was not found (nothing to reset)", SysTrayApp.registryPathConfirmations);
            }
        }

        /// <summary>
        /// Nastaví ikonu aplikácie na formulár.
        /// </summary>
        internal static void ApplyAppIcon(Form form)
        {
            if (form == null) return;
            try
            {
                form.Icon = Properties.Resources.TrayIcon;
                form.ShowIcon = true;
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Failed to apply application icon to form '{0}'", form.Name);
            }
        }

        /// <summary>
        /// Writes the full exception text, stack trace included, to the Windows Application log as
        /// an error entry.
        /// </summary>
        internal static void EventLogError(Exception ex)
        {
            using (EventLog eventLog = new EventLog("Application"))
            {
                eventLog.Source = "Application";
                eventLog.WriteEntry(ex.ToString(), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Ziskanie verejnej IP adresy cez https://api64.ipify.org
        /// </summary>
        internal static async Task<string> GetExternalIpAsync()
        {
            // Returns the service's response body unchanged, expected to be the public address as
            // plain text; network failures surface as exceptions from the awaited download.
            using (WebClient client = new WebClient())
                return await client.DownloadStringTaskAsync("https://api64.ipify.org");
        }
    }
}
