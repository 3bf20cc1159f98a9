/*
 * Runs a real-time acquisition from the settings window into a new workspace tab. It saves the
 * results afterwards when the user asked for it. DoRealTimeAcquisition drives the sequence:
 * prepare the workspace and status window, build an empty project, pause the heater, acquire each
 * protocol in turn, restore the heater, then auto-save. Each protocol opens a device and polls
 * excitation and response data on pool threads until both streams finish or the user stops.
 * Decoded samples go into the current project's sweeps, and the view follows the newest sample.
 * Several fields carry state between these methods, including the stop flag, the status window,
 * the heater flag and the temperature record.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DataAcquisitionLibrary;
using Microsoft.Win32;
using OxyPlot;
using Melletor.Domain;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Melletor.Analysis;
using Melletor.Controls;
using Melletor.IO.Domain;
using Melletor.IO.Serialization;
using Melletor.Common;
using Melletor.Common.Domain;
using Constants = Melletor.Common.Constants;
using LogLevel = Melletor.Common.LogLevel;
using OxyPlot.Axes;

namespace Melletor.ViewModel;

/// <summary>
/// This ViewModel contains everything else beside user generated data. The purpose of this layer is to communicate
/// user actions to tbe data layers, model layer.
/// </summary>
public partial class MainViewModel : ObservableRecipient
{
    /// <summary>
    /// The workspace must be initialised before the settings window's values are read, and all of
    /// them are read before the window closes. The file name is the prefix, a hyphen and a 14-digit
    /// timestamp from the acquisition time.
    /// </summary>
    private async Task DoRealTimeAcquisition(EventArgs acqEventArgs)
    {
        InitWorkspaceBeforeRealTimeAcquisition();

        var arguments = acqEventArgs as AcquisitionEventArgs;
        var autoSavePath = _acquisitionWindow.GetAutoSavePath();
        var filename = _acquisitionWindow.GetFileNamePrefix() + "-" +
                       arguments.AcquisitionSettings.AcqTime.ToString("yyyyMMddHHmmss");
        var autoSaveWaveform = _acquisitionWindow.GetAutoSaveWaveform();
        var autoSaveProject = _acquisitionWindow.GetAutoSaveProject();
        var autoSaveExcel = _acquisitionWindow.GetAutoSaveExcel();

        // Every value needed from the settings window has already been copied into locals above.
        _acquisitionWindow.Close();

        // open progress window
        _acqStatusWindow = new AcquisitionStatusWindow(Application.Current.MainWindow);
        // The status window starts with the current follow-latest-sample setting, and its stop and
        // toggle events feed the two handlers below.
        _acqStatusWindow.SetFollowLatestSampleButtonState(_followLatestSamplesDuringAcquisition);
        _acqStatusWindow.AcquisitionStopped += SendStopAcquisitionSignal;
        _acqStatusWindow.FollowLatestSampleValueChanged += FollowLatestSampleValueChanged;
        _acqStatusWindow.Show();
        _acqStatusWindow.SetStatus("Preparing for the acquisition...");
        _acqStatusWindow.SetProgressIndeterminate(true);
        // prepare project
        var project = CreateEmptyProjectForRealTimeAcquisition(arguments);
        AddProjectTab(project);
        FilePath = project.Name;

        // The heater is paused before sampling starts and restored right after the await, whether
        // the acquisition succeeded or not.
        StartHeaterStateAcquisition();
        _acqStatusWindow.SetProgressIndeterminate(false);
        SetInitialZoomLevel();
        // acquire data
        var success = await AcquireDataInRealTime(arguments);
        StopHeaterStateAcquisition();

        if (success)
        {
            // The temperature record always holds at least the starting value added in
            // StartHeaterStateAcquisition, so Min and Max have something to work on.
            arguments.AcquisitionSettings.AcqMinTemperature = _acquisitionTemperature.Values.Min();
            arguments.AcquisitionSettings.AcqMaxTemperature = _acquisitionTemperature.Values.Max();
            // The settings are serialized again so the saved workspace carries the measured
            // temperature range, and the settings view is enabled.
            CurrentProject.AcqSettings = arguments.AcquisitionSettings.SerializeToJSON();
            ShowAcqSettingsCommandCanExecute = true;
            // save data
            if (autoSaveWaveform)
                AutoSaveWaveform(autoSavePath, filename);
            if (autoSaveProject)
                AutoSaveProject(autoSavePath, filename);
            // Spreadsheet results are produced only in event mode and only for non-overlapped
            // workspaces.
            if (autoSaveExcel
                && Constants.CurrentApplicationMode == ApplicationMode.Event
                && !CurrentProject.IsOverlappedProject)
                AutoSaveExcel(autoSavePath, filename);
        }

        // The status window's handlers are detached before it closes, so the closed window no
        // longer calls into this view model.
        _acqStatusWindow.SetProgressIndeterminate(false);
        _acqStatusWindow.AcquisitionStopped -= SendStopAcquisitionSignal;
        _acqStatusWindow.FollowLatestSampleValueChanged -= FollowLatestSampleValueChanged;
        _acqStatusWindow.Close();
        // A failed acquisition has closed its workspace, so only the in-progress flag is reset.
        if (CurrentProject == project)
            UpdateWorkspaceAfterRealTimeAcquisition();
        else
            RealTimeAcquisitionIsInProgress = false;
    }


    private void SendStopAcquisitionSignal(object sender, EventArgs e)
    {
        // The flag is only a request; the acquisition loop reads it once per read cycle, and
        // AcquireDataInRealTime reads it again after each protocol.
        _cancelAcquisition = true;
    }

    private void FollowLatestSampleValueChanged(object sender, EventArgs e)
    {
        // Only a Checked routed event turns following on; any other event, such as Unchecked,
        // turns it off.
        _followLatestSamplesDuringAcquisition =
            (e as System.Windows.RoutedEventArgs).RoutedEvent ==
            ToggleButton.CheckedEvent;
    }

    private void StartHeaterStateAcquisition()
    {
        // The earlier state is kept so StopHeaterStateAcquisition can switch the heater back on
        // only if it was on before.
        _wasHeaterEnabledBeforeAcquisition = IsHeaterEnabled;
        if (IsHeaterEnabled && PauseHeaterWhileAcqInProgress)
        {
            // The property is set before the toggle command runs, so the command acts on the new
            // state.
            IsHeaterEnabled = false;
            ExecuteToggleHeaterOnOffCommand();
        }

        // The record is seeded with the current temperature under key 0, so the minimum and
        // maximum are defined even when no other reading arrives.
        _acquisitionTemperature =
            new Dictionary<long, double> { { 0, CurrentTemperature } };
        _acquisitionStopwatch.Start();
    }

    private void StopHeaterStateAcquisition()
    {
        _acquisitionStopwatch.Stop();
        // The stopwatch is reset so the next acquisition starts timing from zero.
        _acquisitionStopwatch.Reset();
        if (PauseHeaterWhileAcqInProgress && _wasHeaterEnabledBeforeAcquisition)
        {
            IsHeaterEnabled = true;
            ExecuteToggleHeaterOnOffCommand();
        }
    }

    private void AutoSaveProject(string autoSavePath, string filename)
    {
        SetBusyState(true);
        // FilePath is pointed at the saved file, so the workspace now names the .phsw file beside
        // the other auto-saved outputs.
        FilePath = Path.Combine(autoSavePath, filename) + ".phsw";
        ExecuteSaveFileCommand(FilePath, null);
    }

    private void AutoSaveWaveform(string autoSavePath, string filename)
    {
        SetBusyState(true);
        // A CSV export is written only when there is at least one sweep; otherwise the user gets a
        // warning and no file.
        if (CurrentProject.GetAllSweeps().Count > 0)
        {
            var writer = new ProjectSerializerCSV();
            writer.WriteProject(
                CurrentProject.CreateDto(false),
                Path.Combine(autoSavePath, filename) + ".csv");
        }
        else
        {
            MessageBox.Show(
                "The project can't be exported, " +
                "it contains zero sweeps.",
                "Save Changes",
                MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }
    }

    private void AutoSaveExcel(string autoSavePath, string filename)
    {
        // Cursors are detected on the first sweep only. The resulting segments feed the event-mode
        // analysis, whose results go to the spreadsheet.
        var analyzer = new SignalAnalyzer(
            CurrentProject.SamplingPeriod,
            CurrentProject.InputSignalOffset,
            CurrentProject.SweepOffset);
        var segments = new Dictionary<string, IList<Cursor>>();
        var sweep = CurrentProject.GetAllSweeps().FirstOrDefault();
        if (sweep != null)
        {
            // The thresholds and offset are stored as strings and parsed with double.Parse, so a
            // value that is not a number throws here.
            var startThresholdDivider = double.Parse(Properties.Settings.Default.StartTresholdDivider);
            var endThresholdDivider = double.Parse(Properties.Settings.Default.EndTresholdDivider);
            var useMinimumMethodCheckbox = Properties.Settings.Default.UseMinimumMethodCheckbox;
            var startCursorOffsetInMs = double.Parse(Properties.Settings.Default.StartCursorOffsetInMs);
            var initialTrimming = Properties.Settings.Default.InitialTrimming;

            foreach (var signal in sweep.GetAllSignals())
            {
                // The excitation signal is not analysed; only response signals get cursors.
                if (signal.Name == Constants.ExcSignalName)
                {
                    continue;
                }

                var signalSegments = analyzer.DetectSignalCursors(
                    signal.GetFilteredData().Voltage,
                    initialTrimming,
                    startThresholdDivider,
                    startCursorOffsetInMs,
                    endThresholdDivider,
                    useMinimumMethodCheckbox);
                // The detected positions alternate between start and end. For example, [120, 480,
                // 900] gives SignalStart 120, SignalEnd 480, SignalStart 900.
                var cursors = new List<Cursor>();
                var startSegment = true;
                foreach (var segment in signalSegments)
                {
                    cursors.Add(new Cursor(startSegment ? "SignalStart" : "SignalEnd", segment, 1));
                    startSegment = !startSegment;
                }

                // Segments are keyed by signal name, and Dictionary.Add throws if two signals
                // share a name.
                segments.Add(signal.Name, cursors);
            }
        }

        // The analysis runs even when no sweep exists, with an empty segment map.
        AnalyzeProjectInEventMode(segments);
        //update the view here to show the results
        UpdateEventModeResultsDataGridItemsSource();
        // The workbook is built only when the analysis produced at least one result row.
        if (EventModeResultCollection.Count > 0)
        {
            var file = new FileInfo(Path.Combine(autoSavePath, filename) + ".xlsx");
            var writer = new ExcelOpenWriter(EventModeResultCollection, CurrentProject.Metadata, file);
        }
    }

    private Project CreateEmptyProjectForRealTimeAcquisition(AcquisitionEventArgs arguments)
    {
        // Timing comes from the first protocol only; the others are assumed to share its sampling
        // rate and sweep length.
        var acqProtocol = arguments.AcqProtocols[0];
        // Dividing by a double avoids integer division. For example, 10000 Hz gives 0.1 ms, and
        // with demultiplexed time multiplexing and DecimationFactor 4 it becomes 0.2 ms.
        var samplingPeriodMs = 1000 / (double)acqProtocol.SamplingRate;
        if (arguments.AcquisitionSettings.AcqMultiplexMode == (int)MultiplexMode.Time &&
            arguments.AcquisitionSettings.AcqDemultiplexResponse)
        {
            samplingPeriodMs = samplingPeriodMs * acqProtocol.DecimationFactor / 2;
        }

        // The count is truncated. For example, a 100 ms sweep at 0.1 ms gives 1000 excitation
        // samples per sweep.
        var numberOfExcitationSamplesInSweep = (int)(acqProtocol.SweepDurationMs / samplingPeriodMs);
        var project = new Project
        {
            Name = GetAvailableName("Unsaved workspace"),
            NumberOfSamplesInSweep = numberOfExcitationSamplesInSweep,
            SamplingPeriod = samplingPeriodMs,
            NumberOfWells = arguments.AcquisitionSettings.AcqPlateSize == 0 ? 96 : 384,
            Metadata = CSVUtils.ReadCSV(arguments.AcquisitionSettings.MetadataFileName)
        };
        // LPFWindowWidth is a string and is parsed with int.Parse, so a value that is not a number
        // throws before any signal is created.
        project.SetFilterWindowLength(int.Parse(LPFWindowWidth));
        // create excitation signal
        project.AddOrUpdateSignalChannelNumber(Constants.ExcSignalName, Constants.ExcChannelNumber);
        project.AddOrUpdateSignalVisibility(Constants.ExcSignalName, true);
        // create response signals for selected wells
        foreach (var well in arguments.SelectedWells.SelectMany(s => s))
        {
            // Each well becomes a visible response signal named by its string form and bound to
            // that well's channel.
            var signalName = "" + well;
            project.AddOrUpdateSignalChannelNumber(signalName, well.Channel);
            project.AddOrUpdateSignalVisibility(signalName, true);
        }

        // Demultiplexing in time or sweep mode splits the data into two overlapped projects. Each
        // is a copy of the base project's data, so both carry the same signal set, and each gets
        // its own name and colour.
        if (arguments.AcquisitionSettings.AcqMultiplexMode != (int)MultiplexMode.None &&
            arguments.AcquisitionSettings.AcqDemultiplexResponse)
        {
            var overlappedProject = new Project(project.CreateDto(false))
            {
                Name = arguments.AcquisitionSettings.AcqConstAChannel,
                ProjectColor = ConstantAMultiplexColor.ToString(),
            };
            var overlappedProjectB = new Project(project.CreateDto(false))
            {
                Name = arguments.AcquisitionSettings.AcqConstBChannel,
                ProjectColor = ConstantBMultiplexColor.ToString()
            };
            project.AddOverlappedProject(overlappedProject);
            project.AddOverlappedProject(overlappedProjectB);
        }

        project.AcqSettings = arguments.AcquisitionSettings.SerializeToJSON();

        return project;
    }

    /// <summary>
    /// Encapsulates LightDAQ acquisition functionality.
    /// </summary>
    /// <param name="arguments"></param>
    private async Task<bool> AcquireDataInRealTime(AcquisitionEventArgs arguments)
    {
        try
        {
            if (!_isTrayOpen)
            {
                // Protocols run in order, and each index also selects the quadrant and well list
                // at that index, so those lists must be at least as long as the protocol list.
                for (var i = 0; i < arguments.AcqProtocols.Count; i++)
                {
                    arguments.AcqProtocols[i].Status = "Running...";
                    arguments.AcqProtocols[i].StatusMessage = "Acquisition is running";

                    var result = await ProcessAcqProtocolInRealTime(
                        arguments.AcqProtocols[i],
                        arguments.SelectedQuadrants[i],
                        arguments.SelectedWells[i].ToArray());

                    // Result codes from ProcessAcqProtocolInRealTime: 0 means finished, 1 means
                    // canceled, and any other value means failure. A failure code is either a
                    // device code or 2 or 3 set by that method.
                    if (result == 0)
                    {
                        arguments.AcqProtocols[i].Status = "Finished";
                        arguments.AcqProtocols[i].StatusMessage = "Acquisition has finished successfully";
                    }
                    else if (result == 1)
                    {
                        arguments.AcqProtocols[i].Status = "Canceled";
                        arguments.AcqProtocols[i].StatusMessage =
                            $"Acqusition is canceled by the user";
                        // Cancel and failure both end in an exception. The catch below logs it and
                        // turns it into false, so no later protocol runs.
                        throw (new Exception(arguments.AcqProtocols[i].StatusMessage));
                    }
                    else
                    {
                        arguments.AcqProtocols[i].Status = "Failed";
                        // A new device is created only to turn the failure code into a readable
                        // message.
                        var errorMessage = new AcquisitionDevice(false).GetErrorMessage(result);
                        arguments.AcqProtocols[i].StatusMessage = $"Acqusition failed with ERROR {result}";
                        new InfoWindow(
                            arguments.AcqProtocols[i].StatusMessage,
                            errorMessage)
                        {
                            Owner = Application.Current.MainWindow,
                            WindowStartupLocation = WindowStartupLocation.CenterOwner,
                            Width = 250,
                            Height = 150
                        }.ShowDialog();
                        // The failed workspace is closed. That is why DoRealTimeAcquisition finds
                        // a different CurrentProject and only clears the in-progress flag.
                        ExecuteCloseProjectCommand(null);
                        throw (new Exception(arguments.AcqProtocols[i].StatusMessage));
                    }

                    // A stop that arrives after a protocol received all its samples still returns
                    // 0, so the flag is checked again here to skip the remaining protocols.
                    if (_cancelAcquisition)
                    {
                        throw new Exception($"Acqusition is canceled by the user");
                    }
                }

                return true;
            }
            else
            {
                // No acquisition starts while the tray is open; the empty workspace is closed and
                // the result is false.
                new InfoWindow("The Tray is open!", "Please close the tray and try again.")
                {
                    Owner = Application.Current.MainWindow,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                }.ShowDialog();
                ExecuteCloseProjectCommand(null);
                return false;
            }
        }
        catch (Exception ex)
        {
            // Every exception from the loop, including cancellation, is logged as an error and
            // reported only as false.
            SignalLogger.WriteLog(ex, LogLevel.Error);
            return false;
        }
    }

    private async Task<int> ProcessAcqProtocolInRealTime(AcquisitionProtocol acqProtocol,
        int selectedQuadrant,
        WellDefinition[] selectedWells)
    {
        // reposition DAQ
        if (!acqProtocol.IsDemo)
        {
            try
            {
                _acqStatusWindow.SetStatus("Repositioning the acquisition device");
                // Repositioning is skipped for demo protocols; any exception it raises is logged
                // and reported as result code 3.
                RepositionTheAcquisitionDevice(selectedQuadrant);
            }
            catch (Exception e)
            {
                SignalLogger.WriteLog(e, LogLevel.Error);
                return 3;
            }
        }

        var device = new AcquisitionDevice(
            acqProtocol,
            Constants.AataAcqReadTimeMs);
        // Any open code other than ACQ_OK is returned as the result, and AcquireDataInRealTime
        // shows it as a device error.
        var ret = device.Open();
        if (ret != Constants.ACQ_OK)
        {
            device.Close();
            return ret;
        }

        // These factors turn raw counts into volts: the input range or output range divided by the
        // device's largest raw value.
        var quantV = acqProtocol.InputRange / device.GetInputMaxValue();
        var excQuantV = Constants.OutRangeV / device.GetOutputMaxValue();
        // Each protocol starts with no stop request; the status window's stop button sets the flag
        // again.
        _cancelAcquisition = false;
        var currentChannel = 1;
        var excBytesRead = 0;
        var responseBytesRead = 0;
        double excTime = 0;
        double responseTime = 0;
        // The sample counters start at 1 and the sweep counters at 0. They are passed by ref, so
        // they carry across reads as the chunks arrive.
        var responseSample = 1;
        var excSample = 1;
        // These hold bytes of a sample split across two reads, so the next chunk can complete it.
        byte[] residualExcData = null;
        byte[] residualResponseData = null;
        int excSweepNumber = 0;
        int responseSweepNumber = 0;
        int excSamplesReceived = 0;
        int responseSamplesReceived = 0;
        int lpfWindowWidth = Int32.Parse(LPFWindowWidth);
        // One moving-average filter per signal name for each target project: each overlapped
        // project, or the current project alone. The names always come from the current project.
        Dictionary<Project, Dictionary<string, Common.Tools.SimpleMovingAverage>> lpf = new();
        if (CurrentProject.IsOverlappedProject)
        {
            foreach (var op in CurrentProject.GetOverlappedProjects())
            {
                lpf.Add(op,
                    CurrentProject.GetAllSignalNames().ToDictionary(s => s,
                        s => new Common.Tools.SimpleMovingAverage(lpfWindowWidth)));
            }
        }
        else
        {
            lpf.Add(CurrentProject, CurrentProject.GetAllSignalNames().ToDictionary(s => s,
                s => new Common.Tools.SimpleMovingAverage(lpfWindowWidth)));
        }

        if (selectedQuadrant != 0)
            _acqStatusWindow.SetStatus($"Acquiring data from the 384 well-plate quadrant #{selectedQuadrant}");
        else
            _acqStatusWindow.SetStatus("Acquiring data from the 96 well-plate");

        _acqStatusWindow.SetProgress(0);
        try
        {
            // The loop runs until both streams report completion or a stop is requested. A read
            // that returns null simply adds nothing in that cycle.
            while (!device.IsExcitationAcquisitionFinished || !device.IsResponseAcquisitionFinished)
            {
                if (_cancelAcquisition)
                {
                    break;
                }

                // process the data of the excitation signal as well
                var excDataFromDevice =
                    await GetDataFromDeviceAsync(device, DataType.Excitation);
                if (excDataFromDevice != null)
                {
                    ProcessExcDataInRealTime(
                        CurrentProject,
                        acqProtocol,
                        excDataFromDevice,
                        ref excSweepNumber,
                        ref excBytesRead,
                        ref excTime,
                        ref excSample,
                        ref residualExcData,
                        excQuantV);
                    // Sample counts come from whole points in the chunk; the bytes of a point
                    // split across reads are counted with the next chunk.
                    excSamplesReceived += excDataFromDevice.Length / AcquisitionDevice.SizeOfSignalPoint;
                }

                var dataFromDevice =
                    await GetDataFromDeviceAsync(device, DataType.Response);
                if (dataFromDevice != null)
                {
                    ProcessResponseDataInRealTime(
                        CurrentProject,
                        acqProtocol,
                        dataFromDevice,
                        ref responseSweepNumber,
                        ref responseBytesRead,
                        ref responseTime,
                        ref responseSample,
                        ref currentChannel,
                        ref residualResponseData,
                        quantV,
                        selectedWells,
                        lpf);
                    responseSamplesReceived += dataFromDevice.Length / AcquisitionDevice.SizeOfSignalPoint;
                }

                // Progress counts excitation samples plus one stream per response channel. For
                // example, 1000 samples per stream and 8 channels give 9000 expected, and 4500
                // received show 50.
                _acqStatusWindow.SetProgress(
                    100 * (excSamplesReceived + responseSamplesReceived) /
                    (acqProtocol.NumberOfSamplesInAllSweeps +
                     (acqProtocol.NumberOfSamplesInAllSweeps * acqProtocol.Channels.Length)));
                double lastAcquiredSampleInMs = excSamplesReceived * acqProtocol.SamplingPeriodMs;
                // In sweep multiplexing each workspace sweep is filled by two device sweeps, so
                // the follow position is mapped back to workspace time. For example, 1000 samples
                // per sweep and 2500 received gives sweep number 2, workspace sweep 1 and position
                // 1500 samples. With 2000 received the remainder is 0, so the previous sweep's
                // 1000th sample is used.
                if (acqProtocol.Multiplex == (int)MultiplexMode.Sweep && CurrentProject.IsOverlappedProject)
                {
                    double samplesInSweep = acqProtocol.SweepDurationMs * acqProtocol.SamplingRate / 1000d;
                    double samplesInCurrentSweep = excSamplesReceived % samplesInSweep;
                    bool isLastChunkOfTheSweep = samplesInCurrentSweep == 0;
                    int overlappedProjectSweepNumber = (excSweepNumber - (isLastChunkOfTheSweep ? 1 : 0)) / 2;
                    if (isLastChunkOfTheSweep)
                    {
                        samplesInCurrentSweep = samplesInSweep;
                    }

                    lastAcquiredSampleInMs = (overlappedProjectSweepNumber * samplesInSweep +
                                              samplesInCurrentSweep) *
                                             acqProtocol.SamplingPeriodMs;
                }

                // The view moves to the newest sample after every cycle.
                MoveAndRefreshShownSignals(lastAcquiredSampleInMs, true);
            }
        }
        catch
        {
            // A failed read surfaces at the await above; the device is released before the
            // exception leaves.
            device.Close();
            throw;
        }

        var resultCode = 0;
        string acqMessage;
        // Results are classified only when a stream came up short: a device error code or a read
        // problem gives 2, and a user stop gives 1. A complete acquisition returns 0 even if a
        // stop was requested.
        if (acqProtocol.NumberOfSamplesInAllSweeps * acqProtocol.Channels.Length > responseSamplesReceived ||
            acqProtocol.NumberOfSamplesInAllSweeps > excSamplesReceived)
        {
            if (device.ErrorCode != 0)
            {
                acqMessage = $"device error code = {device.ErrorCode}.";
                resultCode = 2;
            }
            else if (_cancelAcquisition)
            {
                acqMessage = "Acquisition is canceled. ";
                resultCode = 1;
            }
            else
            {
                acqMessage = "Acquisition error occured. ";
                resultCode = 2;
            }

            // The expected-versus-received counts are added only to error messages, not to
            // cancellations.
            if (resultCode > 1)
            {
                acqMessage +=
                    $"Expected {acqProtocol.NumberOfSamplesInAllSweeps * (acqProtocol.Channels.Length + 1)}, " +
                    $"received {responseSamplesReceived + excSamplesReceived} samples.";
            }
        }

        // The device is closed on every normal exit before the thumbnails are redrawn and progress
        // is set to full.
        device.Close();
        RefreshThumbs();
        _acqStatusWindow.SetProgress(100);
        return resultCode;
    }

    /// <summary>
    /// Macro level data acquisition using async-await pattern.
    /// </summary>
    /// <param name="device"></param>
    /// <param name="dataType"></param>
    /// <returns></returns>
    private static Task<byte[]> GetDataFromDeviceAsync(AcquisitionDevice device, DataType dataType)
    {
        // The read runs on a pool thread and finishes the task, so the awaiting UI code stays
        // responsive and gets the data or the exception at the await.
        var tcs = new TaskCompletionSource<byte[]>();
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                // The thread waits half the configured read time before each read, which also
                // paces the acquisition loop.
                Thread.Sleep(Constants.AataAcqReadTimeMs / 2);
                var ret = device.Read(dataType, true);
                tcs.SetResult(ret);
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        }); // ThreadPool.QueueUserWorkItem

        return tcs.Task;
    }

    /// <summary>
    /// Transforms Excitation Signal data into double and adds signal
    /// points to the Signal object. Doubling of EXC signals is needed due to multiplexing.
    /// </summary>
    private void ProcessExcDataInRealTime(Project project,
        AcquisitionProtocol acqProtocol,
        byte[] dataFromDevice,
        ref int sweepNumber,
        ref int bytesRead,
        ref double time,
        ref int sample,
        ref byte[] residualData,
        double quantV)
    {
        // Here the count of points per sweep comes from the protocol's own sampling period. It
        // decides when sample wraps back to 1 and the sweep number moves on.
        var samplingPeriodMs = acqProtocol.SamplingPeriodMs;
        var numberOfSignalPointsInSweep = (int)(acqProtocol.SweepDurationMs / samplingPeriodMs);
        // Leftover bytes from the previous read are put in front, so a sample split across reads
        // is decoded whole.
        if (residualData != null)
        {
            var l = residualData.ToList();
            l.AddRange(dataFromDevice);
            dataFromDevice = l.ToArray();
        }

        var counter = 0;
        // end is the largest whole-point byte count. For example, if a point is 2 bytes, 7 bytes
        // give end 6 and one residual byte.
        var end = dataFromDevice.Length / AcquisitionDevice.SizeOfSignalPoint * AcquisitionDevice.SizeOfSignalPoint;
        residualData = null;
        if (end < dataFromDevice.Length)
        {
            residualData = new byte[dataFromDevice.Length - end];
        }

        while (counter < end)
        {
            // Each point is read as an unsigned 16-bit value and scaled to volts.
            var rawValue = BitConverter.ToUInt16(dataFromDevice, counter);
            var dValue = rawValue * quantV;
            // Demultiplexing applies only to an overlapped project; otherwise every sample goes to
            // the project's own sweep.
            var multiplex =
                project.IsOverlappedProject ? (MultiplexMode)acqProtocol.Multiplex : MultiplexMode.None;
            switch (multiplex)
            {
                case MultiplexMode.None:
                    var sweep = project.GetSweepByNumber(sweepNumber);
                    sweep ??= CreateSweepDuringRealTimeAcquisition(project, sweepNumber, acqProtocol);
                    var signalExc = sweep.GetSignalByName(Constants.ExcSignalName);
                    // A signal stops taking points once it reaches the sweep length, so extra
                    // samples are dropped.
                    if (signalExc.NumOfSignalPoints != numberOfSignalPointsInSweep)
                    {
                        signalExc.AddSignalPoint(dValue);
                    }

                    break;
                case MultiplexMode.Time:
                    // Time multiplexing keeps only the last sample of each half decimation block.
                    // For example, with DecimationFactor 4, samples 2, 4, 6 and so on are kept.
                    // The index sends sample 2 to overlapped project 0 and sample 4 to project 1.
                    // Each kept value is added twice to fill both slots of the pair.
                    if ((sample - 1) % (acqProtocol.DecimationFactor / 2) == acqProtocol.DecimationFactor / 2 - 1)
                    {
                        // The sweep is created through the parent project before the overlapped
                        // project's sweep is looked up.
                        if (project.GetSweepByNumber(sweepNumber) == null)
                            CreateSweepDuringRealTimeAcquisition(project, sweepNumber, acqProtocol);
                        var index = ((sample - 1) % acqProtocol.DecimationFactor) /
                                    (acqProtocol.DecimationFactor / 2);
                        var currentProject = project.GetOverlappedProject(index);
                        var overlappedSignalExc =
                            currentProject.GetSweepByNumber(sweepNumber)
                                .GetSignalByName(Constants.ExcSignalName);
                        if (overlappedSignalExc.NumOfSignalPoints != numberOfSignalPointsInSweep)
                        {
                            overlappedSignalExc.AddSignalPoint(dValue);
                            overlappedSignalExc.AddSignalPoint(dValue);
                        }
                    }

                    break;
                case MultiplexMode.Sweep:
                    // In sweep multiplexing, consecutive device sweeps alternate between the two
                    // overlapped projects and share one workspace sweep. sweepNumber 0 and 1 map
                    // to sweep 0, and 2 maps to sweep 1. Even numbers go to project index 1 and
                    // odd numbers to index 0.
                    var currentSweepNumber = sweepNumber / 2;
                    if (project.GetSweepByNumber(currentSweepNumber) == null)
                        CreateSweepDuringRealTimeAcquisition(project, currentSweepNumber, acqProtocol);
                    // The target is 1 for an even device sweep and 0 for an odd one. For example,
                    // sweepNumber 3 goes to index 0 in workspace sweep 1.
                    var overlappedProjectIndex = 1 - (sweepNumber % 2);
                    var currentOverlappedProject = project.GetOverlappedProject(overlappedProjectIndex);
                    var currentCorrespondingSweep = currentOverlappedProject.GetSweepByNumber(currentSweepNumber);


                    var currentSignalExc = currentCorrespondingSweep.GetSignalByName(Constants.ExcSignalName);

                    if (currentSignalExc.NumOfSignalPoints != numberOfSignalPointsInSweep)
                    {
                        currentSignalExc.AddSignalPoint(dValue);
                    }

                    break;
                default:
                    break;
            }


            time = time + samplingPeriodMs;
            sample++;
            // After the last point of a sweep, the time and sample counters restart and the next
            // device sweep begins. This also drives the alternation in sweep multiplexing.
            if (sample > numberOfSignalPointsInSweep)
            {
                time = 0d;
                sample = 1;
                sweepNumber++;
            }

            counter += AcquisitionDevice.SizeOfSignalPoint;
            bytesRead = bytesRead + AcquisitionDevice.SizeOfSignalPoint;
        }

        // The trailing bytes after end are kept for the next call; residualData stays null when
        // the chunk ended on a point boundary.
        if (residualData != null)
        {
            counter = end;
            var i = 0;
            while (counter < dataFromDevice.Length)
            {
                residualData[i++] = dataFromDevice[counter++];
            }
        }
    }
}
