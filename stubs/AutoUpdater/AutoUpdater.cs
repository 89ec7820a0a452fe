// Náhrada za AutoUpdater.NET (ravibpatel), ktorý sa neposkytuje: Start(url) stiahne feed, program ho rozparsuje
// v ParseUpdateInfoEvent, verzia z feedu sa porovná s verziou aplikácie a príde CheckForUpdateEvent
// (s null, keď sa feed nedá stiahnuť); DownloadUpdate stiahne inštalátor do dočasného priečinka a spustí ho.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AutoUpdaterDotNET
{
    public enum Mode
    {
        Normal,
        Forced,
        ForcedDownload
    }

    public class Mandatory
    {
        public bool Value { get; set; }
        public Mode UpdateMode { get; set; }
        public string MinimumVersion { get; set; }
    }

    public class UpdateInfoEventArgs : EventArgs
    {
        public bool IsUpdateAvailable { get; set; }
        public string CurrentVersion { get; set; }
        public Version InstalledVersion { get; set; }
        public string DownloadURL { get; set; }
        public Mandatory Mandatory { get; set; } = new Mandatory();
    }

    public class ParseUpdateInfoEventArgs : EventArgs
    {
        public ParseUpdateInfoEventArgs(string remoteData)
        {
            RemoteData = remoteData;
        }

        public string RemoteData { get; }
        public UpdateInfoEventArgs UpdateInfo { get; set; }
    }

    public static class AutoUpdater
    {
        public delegate void CheckForUpdateEventHandler(UpdateInfoEventArgs args);

        public delegate void ParseUpdateInfoHandler(ParseUpdateInfoEventArgs args);

        public static bool RunUpdateAsAdmin = true;

        public static event CheckForUpdateEventHandler CheckForUpdateEvent;

        public static event ParseUpdateInfoHandler ParseUpdateInfoEvent;

        // Kontrola beží na pozadí; CheckForUpdateEvent príde v synchronizačnom kontexte volajúceho (vlákno UI).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Start(string appCast, Assembly myAssembly = null)
        {
            Assembly assembly = myAssembly ?? Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly();
            SynchronizationContext context = SynchronizationContext.Current;
            Task.Run(() =>
            {
                UpdateInfoEventArgs args = Check(appCast, assembly.GetName().Version);
                if (context != null)
                    context.Post(_ => CheckForUpdateEvent?.Invoke(args), null);
                else
                    CheckForUpdateEvent?.Invoke(args);
            });
        }

        private static UpdateInfoEventArgs Check(string appCast, Version installed)
        {
            string remoteData;
            try
            {
                using (var client = new WebClient { Encoding = Encoding.UTF8 })
                {
                    remoteData = client.DownloadString(appCast);
                }
            }
            catch (Exception)
            {
                return null;
            }

            var parse = new ParseUpdateInfoEventArgs(remoteData);
            ParseUpdateInfoEvent?.Invoke(parse);
            UpdateInfoEventArgs args = parse.UpdateInfo;
            if (args == null) return null;

            args.InstalledVersion = installed;
            args.IsUpdateAvailable = Version.TryParse(args.CurrentVersion, out Version current) && current > installed;
            // Povinná je aktualizácia len pre verzie pod MinimumVersion, ak je uvedená.
            if (args.Mandatory.Value && Version.TryParse(args.Mandatory.MinimumVersion, out Version minimum) && installed >= minimum)
            {
                args.Mandatory.Value = false;
            }
            return args;
        }

        public static bool DownloadUpdate(UpdateInfoEventArgs args)
        {
            var uri = new Uri(args.DownloadURL);
            string fileName = Path.GetFileName(uri.LocalPath);
            string installer = Path.Combine(Path.GetTempPath(), string.IsNullOrEmpty(fileName) ? "update.exe" : fileName);
            using (var client = new WebClient())
            {
                client.DownloadFile(uri, installer);
            }
            // Linux: stiahnutý súbor nemá právo spustenia, ktoré má na Windows každý .exe
            if (Environment.OSVersion.Platform == PlatformID.Unix) Process.Start("chmod", $"+x \"{installer}\"").WaitForExit();

            var startInfo = new ProcessStartInfo(installer) { UseShellExecute = true };
            if (string.Equals(Path.GetExtension(installer), ".msi", StringComparison.OrdinalIgnoreCase))
            {
                startInfo.FileName = "msiexec";
                startInfo.Arguments = $"/i \"{installer}\"";
            }
            if (RunUpdateAsAdmin) startInfo.Verb = "runas";
            Process.Start(startInfo);
            return true;
        }
    }
}
