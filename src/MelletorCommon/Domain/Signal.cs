/*
 * Stores one named signal's raw voltage samples plus an optional filtered set, and reads points
 * back scaled by the well calibration that ProjectHelper returns for the signal's name. Only the
 * raw store is serialized. The filtered store is null until InitFilteredData is called and goes
 * back to null after DeleteFilteredData.
 */
namespace Melletor.Common.Domain;

using Infrastructure;
using System.Collections.Generic;
using System.Runtime.Serialization;

[DataContract]
public class Signal
{
    [DataMember]
    private SignalPointStore _signalPoints;

    private SignalPointStore _filteredSignalPoints;

    [DataMember]
    public string Name { get; set; }

    public Signal()
    {
        _signalPoints = new SignalPointStore();
    }

    public int NumOfSignalPoints
    {
        get
        {
            return _signalPoints.Voltage.Count;
        }
    }

    public IList<double> GetTimePoints()
    {
        return _signalPoints.Time;
    }

    public IList<double> GetVoltagePoints()
    {
        return _signalPoints.Voltage;
    }

    public void AddSignalPoint(double voltage)
    {
        // Appends only a voltage and leaves the store's time list alone, so the times and voltages
        // can differ in length.
        _signalPoints.Voltage.Add(voltage);
    }

    /// <summary>
    /// The time index is read without a check, while a position past the voltage list reads as 0.0.
    /// With well info, the result is (voltage - Offset) * Gain: raw 1.5 with Offset 0.5 and Gain 2
    /// gives 2.0.
    /// </summary>
    public SignalPoint GetSignalPoint(int pointNum)
    {
        var time = _signalPoints.Time[pointNum];
        var voltage = 0.0;
        if (pointNum < _signalPoints.Voltage.Count)
        {
            voltage = _signalPoints.Voltage[pointNum];
        }
        var wellDef = ProjectHelper.GetSignalWellInfo(this.Name);

        if (wellDef != null)
        {
            voltage = (voltage - wellDef.Offset) * wellDef.Gain;
        }

        return new SignalPoint(time, voltage);
    }

    public void SetSignalPointVoltage(int index, double voltage)
    {
        // Indexes out of range are ignored rather than thrown on.
        if (index >= 0 && index < _signalPoints.Voltage.Count)
        {
            _signalPoints.Voltage[index] = voltage;
        }
    }

    public void AddFilteredSignalPoint(double signalPointVoltage)
    {
        // Requires InitFilteredData first. After InitFilteredData(false), this also appends to the
        // raw data, because both fields then refer to the same store.
        _filteredSignalPoints.Voltage.Add(signalPointVoltage);
    }

    public SignalPoint GetFilteredSignalPoint(int pointNum)
    {
        // Returns null when the index is past either filtered list.
        if (pointNum < _filteredSignalPoints.Time.Count && pointNum < _filteredSignalPoints.Voltage.Count)
        {
            double time = _filteredSignalPoints.Time[pointNum];
            var voltage = _filteredSignalPoints.Voltage[pointNum];
            var wellDef = ProjectHelper.GetSignalWellInfo(this.Name);

            if (wellDef != null)
            {
                voltage = (voltage - wellDef.Offset) * wellDef.Gain;
            }

            return new SignalPoint(time, voltage);
        }

        return null;
    }

    /// <summary>
    /// true starts an empty filtered store; false makes the filtered store the raw store itself, so
    /// filtered reads return the raw data.
    /// </summary>
    public void InitFilteredData(bool isNew = true)
    {
        if (isNew)
        {
            _filteredSignalPoints = new SignalPointStore();
        }
        else
        {
            _filteredSignalPoints = _signalPoints;

        }
    }

    public void DeleteFilteredData()
    {
        _filteredSignalPoints = null;
    }

    public SignalPointStore GetFilteredData()
    {
        return _filteredSignalPoints;
    }

    public SignalPoint GetMinTimePoint()
    {
        var wellDef = ProjectHelper.GetSignalWellInfo(this.Name);
        var minTimePoint = _signalPoints.GetMinTimePoint();
        // As in GetSignalPoint, a signal without well info keeps its raw value.
        return wellDef == null ? minTimePoint : new SignalPoint(minTimePoint.Time, (minTimePoint.Voltage - wellDef.Offset) * wellDef.Gain);
    }

    public SignalPoint GetMaxTimePoint()
    {
        var wellDef = ProjectHelper.GetSignalWellInfo(this.Name);
        var maxTimePoint = _signalPoints.GetMaxTimePoint();
        return wellDef == null ? maxTimePoint : new SignalPoint(maxTimePoint.Time, (maxTimePoint.Voltage - wellDef.Offset) * wellDef.Gain);
    }

    public SignalPoint GetMinVoltagePoint()
    {
        var wellDef = ProjectHelper.GetSignalWellInfo(this.Name);
        var minVoltagePoint = _signalPoints.GetMinVoltagePoint();
        return wellDef == null ? minVoltagePoint : new SignalPoint(minVoltagePoint.Time, (minVoltagePoint.Voltage - wellDef.Offset) * wellDef.Gain);
    }

    public SignalPoint GetMaxVoltagePoint()
    {
        var wellDef = ProjectHelper.GetSignalWellInfo(this.Name);
        var maxVoltagePoint = _signalPoints.GetMaxVoltagePoint();
        return wellDef == null ? maxVoltagePoint : new SignalPoint(maxVoltagePoint.Time, (maxVoltagePoint.Voltage - wellDef.Offset) * wellDef.Gain);
    }
}
