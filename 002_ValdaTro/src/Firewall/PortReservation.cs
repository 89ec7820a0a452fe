using System;
using System.Diagnostics;
using NLog;

namespace ValdaTro.Firewall
{
    // Rozsahy TCP portov, ktore si Windows vyhradil (Hyper-V, WSL, Docker, VBS) -
    // listener na takom porte sa nenaviaze. Ine OS take rozsahy nemaju.
    public static class PortReservation
    {
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();

        public struct Range
        {
            public int Start;
            public int End;
        }

        public static bool TryGetReservedRange(int port, ref Range range)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return false;
            try
            {
                var psi = new ProcessStartInfo("netsh", "interface ipv4 show excludedportrange protocol=tcp")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                };
                string output;
                using (var p = Process.Start(psi))
                {
                    output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(5000);
                }
                // Riadky "     50000       50059     *" - zaciatok a koniec rozsahu.
                foreach (var line in output.Split('\n'))
                {
                    var parts = line.Split(new[] { ' ', '\t', '\r', '*' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length != 2) continue;
                    if (!int.TryParse(parts[0], out var start) || !int.TryParse(parts[1], out var end)) continue;
                    if (port >= start && port <= end)
                    {
                        range = new Range { Start = start, End = end };
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Debug(ex, "PortReservation: netsh failed");
            }
            return false;
        }
    }
}
