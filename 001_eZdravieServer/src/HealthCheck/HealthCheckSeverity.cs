namespace eZdravieServer.HealthCheck
{
    // Ordered: a higher value is a worse state (HealthCheckResult.Worst compares with >).
    public enum HealthCheckSeverity
    {
        /// <summary>
        /// Ok is 0, so it is also the value of an unset field.
        /// </summary>
        Ok,
        Info,
        Warn,
        Error,
    }
}
