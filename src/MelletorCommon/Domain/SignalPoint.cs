namespace Melletor.Common.Domain;

using System.Runtime.Serialization;

/// <summary>
/// A single time and voltage pair. The signal accessors return it with offset and gain already
/// applied.
/// </summary>
[DataContract]
public class SignalPoint
{
    /// <summary>
    /// Gets or sets the Time field.
    /// </summary>
    [DataMember]
    public double Time { get; set; }

    /// <summary>
    /// Gets or sets the Voltage field.
    /// </summary>
    [DataMember]
    public double Voltage { get; set; }

    public SignalPoint() { }

    public SignalPoint(double time, double voltage)
    {
        Time = time;
        Voltage = voltage;
    }
}
