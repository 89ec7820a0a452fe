namespace ValdaTro
{
    /// <summary>
    /// Časový filter volaní v prehliadači logov (poradie = poradie v zozname, druhý je predvolený)
    /// </summary>
    public enum TimeFilterOption
    {
        TwoYears,
        OneMonth,
        LastWeek,
        SinceYesterday,
        Today,
        Last3Hours,
        LastHour,
        All
    }
}
