/*
 * Defines the command-line switches for the CommandLine parser library, which fills one property
 * per Option attribute using its short name, long name, default and help text. The parsed object
 * is a plain settable holder with no logic of its own.
 */
using System;
using CommandLine;

namespace eZdravieServer
{
    public class Options
    {
        [Option('e', "env", Default = "prod", Required = false, HelpText = "Názov NCZI prostredia (prod/preprod).")]
        public String? EnvironmentName { get; set; }

        [Option('t', "test", Default = false, Required = false, HelpText = "Vykonaj pri štarte test funkčnosti NCZI.")]
        public bool ExecTests { get; set; }

        [Option('o', "no-overlay", Default = false, Required = false, HelpText = "Nezobrazuj prekryvajuce okno pri poziadavke na PIN.")]
        public bool NoOverlay { get; set; }

        [Option('i', "info", Default = false, Required = false, HelpText = "Pri štarte otvor okno s informáciami.")]
        public bool ShowInfo { get; set; }

        /// <summary>
        /// Nullable with a null default, so an absent switch stays distinct from an explicit 0,
        /// which disables autorun.
        /// </summary>
        [Option('a', "autorun", Default = null, Required = false, HelpText = "Hodnota iná ako 0 spusti aplikáciu hneď po prihlásení užívateľa do OS. Hodnota 0 tomu zabráni.")]
        public int? Autorun { get; set; }

        [Option("fixcard", Default = false, Required = false, HelpText = "Pokúsi sa napraviť problém s čítačkou kariet (prvýkrát potrebuje UAC na vytvrorenie Scheduler Task).")]
        public bool FixSmartCard { get; set; }

        /// <summary>
        /// No name is given in the attribute, so the library derives the switch name from the
        /// property name.
        /// </summary>
        [Option(HelpText = "Zobraz informácie o pacientovy z eZdravia.")]
        public string? ezRc { get; set; }

        [Option('c', "connection", Default = null, HelpText = "Určenie spôsobu pripájania cez ssl/vpn/auto.")]
        public String? ConnectionType {  get; set; }
        
        [Option(HelpText = "Automaticky zapne VPN pri svojom štarte.")]
        public bool StartVpn { get; set; }
        
        /// <summary>
        /// Bound to the "aph" switch; when the switch is absent it defaults to 2, and the help text
        /// defines 0, 1 and 2.
        /// </summary>
        [Option("aph", Default = 2, Required = false, HelpText = "Aktivuj funkciu APH. (0-zakázané, 1-povolené ak aj v konfigurácii, 2-povolené)")]
        public int? Unpin { get; set; }

        /// <summary>
        /// When the switch is absent it defaults to an empty string, which is distinct from "0".
        /// According to the help text, "0" turns off automatic updates from the predefined server.
        /// </summary>
        [Option('u', "updater", Default = "", Required = false, HelpText = "Cesta k update serveru alebo 0 pre vypnutie autoupdatu z preddefinovaného servera.")]
        public String? autoUpdater { get; set; }

        /// <summary>
        /// A value of 0 turns compression off, and the default is 7 days.
        /// </summary>
        [Option("nczi-log-compress", Default = 7, Required = false, HelpText = "Počet dní, po ktorých sa komprimujú log adresáre do ZIP. Ak 0, komprimácia je vypnutá.")]
        public int compressNczi { get; set; }

        /// <summary>
        /// A value of 0 turns deletion off, and the default is 190 days.
        /// </summary>
        [Option("nczi-log-cleanup", Default = 190, Required = false, HelpText = "Počet dní, po ktorých sa zmažú log súbory NCZI volaní. Ak 0, tak sa nebudú mazať.")]
        public int purgeNczi { get; set; }
        
        /// <summary>
        /// There is no default, so null means the level from the configuration file stays in
        /// effect.
        /// </summary>
        [Option('l', "log-level", Required = false, HelpText = "Zmení úroveň hlásení do log súboru (Trace, Debug, Info, Warn, Error, Fatal, Off) oproti konfiguračnému súboru.")]
        public LogLevelOpt? minLogLevel { get; set; }

        [Option("md-url", Required = false, HelpText = "Otvorí prihlasovacie okno s predvyplnenou Talvatix Server adresou.")]
        public string? MdUrl { get; set; }

        [Option("lang", Required = false, Default = null, HelpText = "Override UI language: sk, en, hu, uk")]
        public string? Lang { get; set; }
    }
}
