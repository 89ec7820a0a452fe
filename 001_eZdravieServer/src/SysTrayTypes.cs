namespace eZdravieServer
{
    // Úroveň logovania z voľby --log-level (mená ako NLog.LogLevel).
    public enum LogLevelOpt
    {
        Trace,
        Debug,
        Info,
        Warn,
        Error,
        Fatal,
        Off
    }

    // Stav karty zobrazený ikonou v tray (Unknown = ešte nezistený).
    public enum CardIconState
    {
        /// <summary>
        /// First member, so an unset field defaults to Unknown.
        /// </summary>
        Unknown,
        Hpro,
        Empty,
        UnknownCard,
        Error
    }

    // O čom bola posledná bublina v tray (klik na ňu otvorí to, čoho sa týka).
    public enum BalloonKind
    {
        /// <summary>
        /// First member, so "no balloon yet" is the default.
        /// </summary>
        None,
        Https,
        Firewall,
        Other
    }
}
