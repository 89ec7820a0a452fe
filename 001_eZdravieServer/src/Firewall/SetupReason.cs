namespace GalsaNia.Firewall
{
    /// <summary>Result of <see cref="FirewallSetup.ApplyResetAsync"/>.</summary>
    public enum SetupReason
    {
        Ok,
        UacDenied,
        TalvatixCmdNotFound,
        ProcessFailed,
        JsonParseFailed,
    }
}
