/*
 * Enumerations for the multiplexing mode and for tags that label fixed cursors.
 */
namespace Melletor.Common.Domain
{
    public enum MultiplexMode
    {
        None,
        Time,
        Sweep
    }
   
    public enum StaticCursorTag
    {
        Baseline,
        ROI,
        SignalStart,
        SignalEnd
    }
}
