namespace eZdravieServer
{
    /// <summary>
    /// Zobrazovaná metrika grafu štatistík
    /// </summary>
    public enum StatsMetricType
    {
        Duration,
        RequestSize,
        ResponseSize
    }
}
