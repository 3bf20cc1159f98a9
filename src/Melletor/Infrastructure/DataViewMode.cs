namespace Melletor.Infrastructure
{
    /// <summary>
    /// How the charts lay out the sweeps: one after another on one time axis, or each on its own.
    /// </summary>
    public enum DataViewMode
    {
        Continuous,
        Sweep
    }
}
