/*
 * Holds one recording as sweeps of named signals, together with point cursors, per-signal
 * visibility and channel maps, analysis settings and a list of overlaid projects. A ProjectDto is
 * the flat exchange form. CreateDto writes sweeps, cursors and per-signal settings into parallel
 * lists and one long value list, and the ProjectDto constructor rebuilds the objects from those
 * lists; both directions recurse into overlaid projects. The list constructor builds a combined
 * view by seeding from the first project's CreateOverlapDto and then attaching rebuilt copies of
 * every input. Change detection has two steps: SetSnapshotCode stores a hash of the editable
 * state, and HasChanges later compares a fresh hash against it.
 */
namespace Melletor.Common.Domain;

using Infrastructure;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using IO.DTO;
using IO.Serialization;

[DataContract]
public class Project
{
    /// <summary>
    /// Start times are cached separately from the sweeps. The list can be null until
    /// GetSweepStartTimes builds it from them, and AddSweep does not add to it.
    /// </summary>
    [DataMember]
    private List<double> _sweepStartTimes;

    [DataMember]
    private IList<Sweep> _sweeps;

    [DataMember]
    private IList<Cursor> _cursors;

    [DataMember]
    private Dictionary<string, bool> _signalVisibilityInfo;

    /// <summary>
    /// Still filled from DTOs and hashed into the snapshot, but CreateDto writes true for every
    /// signal instead of reading this map.
    /// </summary>
    [DataMember]
    [Obsolete]
    private Dictionary<string, bool> _signalLPFInfo;

    /// <summary>
    /// Maps signal name to channel number. Its keys are also the source of GetAllSignalNames, so a
    /// signal missing here is missing from the name list and from every DTO.
    /// </summary>
    [DataMember]
    private Dictionary<string, int> _signalChannelInfo;

    /// <summary>
    /// Kept nullable so that InitOnDeserialized can tell an unset value apart and fill in its
    /// default.
    /// </summary>
    [DataMember]
    private double? _pWThreshold;

    [DataMember]
    private int? _filterWindowLength;

    /// <summary>
    /// A non-empty list is what marks this project as an overlap view (IsOverlappedProject).
    /// </summary>
    [DataMember]
    private List<Project> _overlappedProjects;

    [DataMember]
    public string Name { get; set; }

    [DataMember]
    public bool AreArtifactsRemoved { get; set; }

    [DataMember]
    public string Version { get; set; }

    [DataMember]
    public string AcqSettings { get; set; }

    [DataMember]
    public List<dynamic> Metadata { get; set; }

    [DataMember]
    public double SamplingPeriod { get; set; }

    [DataMember]
    public int NumberOfSamplesInSweep { get; set; }

    [DataMember]
    public int NumberOfWells { get; set; }

    [DataMember]
    public double InputSignalOffset { get; set; }

    [DataMember]
    public double SweepOffset { get; set; }

    [DataMember]
    public int OverlapOffset { get; set; }

    [DataMember]
    public double ScalingFactor { get; set; }

    [DataMember]
    public string ProjectColor { get; set; }

    [DataMember]
    public bool IsHidden { get; set; }

    public bool IsOverlappedProject
    {
        get => _overlappedProjects.Count > 0;
        private set { }
    }

    public int OverlappedProjectsCount
    {
        get => _overlappedProjects.Count;
        private set { }
    }

    /// <summary>
    /// Starts at -1, so a HasChanges call before the first SetSnapshotCode compares against -1 and
    /// reports a change unless the fresh hash happens to equal -1.
    /// </summary>
    private int _snapshotCode = -1;
        
    /// <summary>
    /// Initializes a new instance of the <see cref="Project"/> class.
    /// </summary>
    public Project()
    {
        // _sweepStartTimes is left null here, so GetSweepStartTimes later derives it from the
        // sweeps.
        _sweeps = new List<Sweep>();
        _cursors = new List<Cursor>();
        _signalVisibilityInfo = new Dictionary<string, bool>();
        _signalLPFInfo = new Dictionary<string, bool>();
        _signalChannelInfo = new Dictionary<string, int>();
        _overlappedProjects = new List<Project>();
        ScalingFactor = 1d;
        ProjectColor = Constants.DefaultPlotColors[0];
    }

    /// <summary>
    /// Precondition: projects is non-empty, because projects[0] seeds the shape. The overlap DTO
    /// has no cursors and no signal values and marks every signal visible. The combined project
    /// therefore gets the first input's sweeps, names, channels and settings, but with signals that
    /// hold no points.
    /// </summary>
    public Project(List<Project> projects) : this(projects[0].CreateOverlapDto())
    {
        // The overlap DTO carries the first project's own overlaid projects; they are added
        // again below, so they are dropped here rather than counted twice.
        _overlappedProjects.Clear();
        // Each input adds either itself or, if it is already an overlap view, its own overlaid
        // projects, so nesting is flattened by one level. Example: inputs A and a view holding B
        // and C give overlaid projects A, B, C.
        for (var p = 0; p < projects.Count; p++)
        {
            if (projects[p].IsOverlappedProject)
            {
                foreach (var proj in projects[p].GetOverlappedProjects())
                {
                    // Each entry is rebuilt through CreateDto, so the overlay holds new Project
                    // instances with their cursors and signal values, not the input objects.
                    var prj = new Project(proj.CreateDto());
                    AddOverlappedProject(prj);
                }
            }
            else
            {
                var prj = new Project(projects[p].CreateDto());
                AddOverlappedProject(prj);
            }
        }
    }
        
    public Project(ProjectDto projectDto)
    {
        // The shared time points stay those of the shown project; ProjectHelper.Initialize makes
        // this project's when it is shown.
        ProjectColor = projectDto.ProjectColor ?? Constants.DefaultPlotColors[0];
        OverlapOffset = projectDto.OverlapOffset;
        ScalingFactor = projectDto.ScalingFactor ?? 1d;

        Name = projectDto.Name;
        IsHidden = projectDto.IsHidden;

        AreArtifactsRemoved = projectDto.AreArtifactsRemoved;
        Version = projectDto.Version;
        AcqSettings = projectDto.AcqSettings;

        // Cursors.
        _cursors = new List<Cursor>();
        // Cursors come from three parallel lists read at the same index. CursorTimes sets the
        // count, so CursorTags and CursorSweeps must be at least as long.
        for (var i = 0; i < projectDto.CursorTimes.Count; i++)
        {
            _cursors.Add(new Cursor(projectDto.CursorTags[i], projectDto.CursorTimes[i], projectDto.CursorSweeps[i]));
        }

        // Sweeps.
        _sweeps = new List<Sweep>();
        NumberOfWells = projectDto.NumberOfWells;
        SamplingPeriod = projectDto.SamplingPeriod;
        NumberOfSamplesInSweep = projectDto.NumberOfSamplesInSweep;

        // Copied into a new list, so later changes to the DTO's list do not reach this project.
        // SweepStartTimes must hold NumberOfSweeps entries, because each sweep reads its start
        // time from it below.
        CloneSweepStartTimes(projectDto.SweepStartTimes);

        // count walks SignalValues, which is laid out sweep by sweep, then signal by signal, then
        // sample by sample. Example: with 3 signals of 100 samples, zero-based sweep 1, signal 2,
        // sample 5 reads index (1*3+2)*100+5 = 505.
        var count = 0;
        for (var i = 0; i < projectDto.NumberOfSweeps; i++)
        {
            var sweep = new Sweep
            {
                Name = "Sweep #" + (i + 1),
                StartTime = projectDto.SweepStartTimes[i]
            };

            // Signals are built in SignalNames order; AddSweep then re-sorts them by name.
            for (var j = 0; j < projectDto.NumberOfSignalsInSweep; j++)
            {
                var signal = new Signal { Name = projectDto.SignalNames[j] };

                // With no value list, every signal is left with no points. A list that is too
                // short is padded with 0.0, so each signal still gets NumberOfSamplesInSweep
                // points.
                if (projectDto.SignalValues != null)
                {
                    for (var k = 0; k < projectDto.NumberOfSamplesInSweep; k++)
                    {
                        var pointVoltage = 0.0;

                        if (count < projectDto.SignalValues.Count)
                        {
                            pointVoltage = projectDto.SignalValues[count];
                        }

                        signal.AddSignalPoint(pointVoltage);
                        count++;
                    }
                }

                sweep.AddSignal(signal);
            }

            AddSweep(sweep);
        }

        _signalVisibilityInfo = new Dictionary<string, bool>();
        _signalLPFInfo = new Dictionary<string, bool>();
        _signalChannelInfo = new Dictionary<string, int>();

        var idx = 0;
        // The per-signal lists are read at the same index as SignalNames, and each visibility
        // entry must be non-null because its Value is read directly. A missing LPF list gives
        // false for every signal. A missing channel list gives each signal its position as its
        // channel: names X, Y get channels 0, 1.
        foreach (var signal in projectDto.SignalNames)
        {
            _signalVisibilityInfo.Add(signal, projectDto.SignalVisibilityInfo[idx].Value);
            _signalLPFInfo.Add(signal, projectDto.SignalLPFInfo != null && projectDto.SignalLPFInfo[idx].Value);
            _signalChannelInfo.Add(signal, projectDto.SignalChannelInfo == null ? idx : projectDto.SignalChannelInfo[idx]);

            idx++;
        }

        _pWThreshold = projectDto.PWTreshold;
        _filterWindowLength = projectDto.FilterWindowLength;
        InputSignalOffset = projectDto.InputSignalOffset;
        SweepOffset = projectDto.SweepOffset;
        Metadata = ExpandoSerializerJSON.Deserialize(projectDto.Metadata);
        // Overlaid DTOs are rebuilt recursively, so nested overlays come back at every depth.
        if (projectDto.OverlappedProjects != null)
            _overlappedProjects = projectDto.OverlappedProjects.Select(dto => new Project(dto)).ToList();
        else
            _overlappedProjects = new List<Project>();

        // Fills defaults for the settings the DTO left null.
        InitOnDeserialized();
    }

    /// <summary>
    /// Returns the live list, so changes a caller makes to it change this project.
    /// </summary>
    public List<Project> GetOverlappedProjects()
    {
        return _overlappedProjects;
    }

    /// <summary>
    /// Returns null instead of throwing for an index outside the list.
    /// </summary>
    public Project GetOverlappedProject(int ind)
    {
        if (ind < 0 || ind >= _overlappedProjects.Count)
            return null;
        return _overlappedProjects[ind];
    }

    public void AddOverlappedProject(Project p)
    {
        _overlappedProjects.Add(p);
    }

    /// <summary>
    /// Fills defaults only where a value is missing, so loaded values are kept: no cursor list
    /// becomes an empty list, no threshold becomes 80 and no window length becomes 1.
    /// </summary>
    public void InitOnDeserialized()
    {
        if (_cursors == null)
            _cursors = new List<Cursor>();

        if (!_pWThreshold.HasValue)
        {
            _pWThreshold = 80d;
        }

        if (!_filterWindowLength.HasValue)
        {
            _filterWindowLength = 1;
        }
    }

    /// <summary>
    /// XORs the hashes of each cursor's time, tag and sweep, the signal names (only when there is
    /// at least one sweep), the visibility and LPF flags, the two settings, the artifact flag, and
    /// AcqSettings and Metadata when they are set. Because XOR ignores order, reordering cursors or
    /// signals leaves the code unchanged. Sample data, channel numbers, Name, ProjectColor,
    /// ScalingFactor and IsHidden are not included, so edits to them are not detected. Metadata
    /// adds the hash of the List&lt;dynamic&gt; object itself, so only replacing that list, not
    /// editing its items, changes the code.
    /// </summary>
    public void SetSnapshotCode()
    {
        var code = 0;

        foreach (var cur in _cursors)
        {
            code ^= cur.Time.GetHashCode();
            code ^= cur.Tag.GetHashCode();
            code ^= cur.SweepNumber.GetHashCode();
        }

        if (_sweeps.Count > 0)
        {
            foreach (var signalName in GetAllSignalNames())
            {
                code ^= signalName.GetHashCode();
            }
        }

        foreach (var visibility in _signalVisibilityInfo.Values)
        {
            code ^= visibility.GetHashCode();
        }

        foreach (var lpf in _signalLPFInfo.Values)
        {
            code ^= lpf.GetHashCode();
        }

        code ^= _pWThreshold.GetHashCode();
        code ^= _filterWindowLength.GetHashCode();
        code ^= AreArtifactsRemoved.GetHashCode();

        if (AcqSettings != null)
        {
            code ^= AcqSettings.GetHashCode();
        }

        if (Metadata != null)
        {
            code ^= Metadata.GetHashCode();
        }

        _snapshotCode = code;
    }

    /// <summary>
    /// When the fresh hash differs, the stored value is restored. Repeated calls therefore keep
    /// returning true until SetSnapshotCode is called to accept the current state.
    /// </summary>
    public bool HasChanges()
    {
        var oldSnapshot = _snapshotCode;
        SetSnapshotCode();

        if (oldSnapshot != _snapshotCode)
        {
            _snapshotCode = oldSnapshot;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Initialized cursors of the project with a given list of cursors
    /// STRICTLY for testing. Use it wisely.
    /// </summary>
    /// <param name="cursors"></param>
    public void InitializeCursors(IList<Cursor> cursors)
    {
        // ToList puts the given cursors into a new list, so later changes to the caller's list do
        // not reach the project.
        _cursors = cursors.ToList();
    }

    /// <summary>
    /// Gets the number of point cursors in a project.
    /// </summary>
    /// <returns>Number of cursors.</returns>
    public int GetCursorCount()
    {
        // Gives 0 when the cursor list is null.
        return _cursors?.Count ?? 0;
    }

    /// <summary>
    /// Adds the Cursor.
    /// </summary>
    /// <param name="cursor">The cursor.</param>
    public void AddCursor(Cursor cursor)
    {
        _cursors ??= new List<Cursor>();
        _cursors.Add(cursor);
    }

    /// <summary>
    /// Gets the cursor by ID.
    /// </summary>
    /// <param name="id"></param>
    /// <returns>The cursor with a given cursor ID.</returns>
    public Cursor GetCursorByID(Guid id)
    {
        // Logs an error and returns null when no cursor has the ID, so callers must handle null.
        var cursor = _cursors.Where(c => c.CursorID == id).FirstOrDefault();
        if (cursor == null)
            SignalLogger.WriteLog(new Exception("Fatal Error. Cursor does not exist."), LogLevel.Error);

        return cursor;
    }

    /// <summary>
    /// Gets all cursors in all sweeps.
    /// </summary>
    /// <returns>list of point cursors.</returns>
    public IList<Cursor> GetAllCursors()
    {
        return _cursors;
    }

    /// <summary>
    /// Gets all cursors in a given sweep with a given tag.
    /// </summary>
    /// <returns>list of cursors with given sweep number and tag name.</returns>
    public IList<Cursor> GetCursorBySweepNumberAndTag(int sweepNum, string tagName)
    {
        // Returns a new list, so removing items from it does not remove cursors from the project.
        // The tag match is exact and case-sensitive.
        return _cursors.Where(cur => cur.SweepNumber == sweepNum && cur.Tag == tagName).ToList();
    }

    /// <summary>
    /// Gets the count of cursors in a given sweep with a given tag.
    /// </summary>
    /// <param name="sweepNum"></param>
    /// <param name="tagName"></param>
    /// <returns>count of cursors with given sweep number and tag name.</returns>
    public int GetCursorCountBySweepNumberAndTag(int sweepNum, string tagName)
    {
        return _cursors.Where(cur => cur.SweepNumber == sweepNum && cur.Tag == tagName).Count();
    }

    /// <summary>
    /// Gets the count of cursors with a given tag in all sweeps.
    /// </summary>
    /// <returns>count of cursors with given tag name.</returns>
    public int GetCursorCountByTag(string tag)
    {
        return _cursors.Where(cur => cur.Tag == tag).Count();
    }

    /// <summary>
    /// Removes a given cursor from the list of cursors.
    /// </summary>
    /// <param name="cursor">The cursor to be removed.</param>
    public void RemoveCursor(Cursor cursor)
    {
        // Does nothing if no entry equals the argument.
        _cursors.Remove(cursor);
    }

    /// <summary>
    /// Gets all sweeps.
    /// </summary>
    /// <returns>list of all sweeps.</returns>
    public IList<Sweep> GetAllSweeps()
    {
        // Returns the live list, so adding or removing through it bypasses AddSweep's signal
        // sorting.
        return _sweeps;
    }

    /// <summary>
    /// Gets Sweep by number.
    /// </summary>
    /// <param name="sweepNum">The sweep number.</param>
    /// <returns>sweep with a given sweep number.</returns>
    public Sweep GetSweepByNumber(int sweepNum)
    {
        // The number is a position in the sweep list; a position outside the list gives null.
        if (sweepNum >= 0 && sweepNum < _sweeps.Count)
        {
            return _sweeps[sweepNum];
        }

        return null;
    }

    /// <summary>
    /// Gets the number of sweeps in the project.
    /// </summary>
    /// <returns>Number of sweeps.</returns>
    public int GetSweepCount()
    {
        return _sweeps.Count;
    }

    /// <summary>
    /// Gets list of signal names in all sweeps.
    /// </summary>
    /// <returns>list of signal names.</returns>
    public List<string> GetAllSignalNames()
    {
        // Names come from the channel map, not from the sweeps. They are sorted with the default
        // string comparer, and Constants.ExcSignalName is moved to the front when present.
        // Example: keys C, A and that name give that name, A, C.
        var tempList = _signalChannelInfo.Where(info => info.Key != Constants.ExcSignalName).Select(info => info.Key).OrderBy(name => name).ToList();

        if (_signalChannelInfo.ContainsKey(Constants.ExcSignalName))
        {
            tempList.Insert(0, Constants.ExcSignalName);
        }

        return tempList;
    }

    public IList<Signal> GetSignalsInSweep(int sweepNum)
    {
        // Unlike GetSweepByNumber, a position outside the sweep list throws instead of returning
        // null.
        return _sweeps[sweepNum].GetAllSignals();
    }

    /// <summary>
    /// Null means no visibility is recorded for the name, which is distinct from false.
    /// </summary>
    public bool? GetSignalVisibility(string signalName)
    {
        if (_signalVisibilityInfo == null)
        {
            return null;
        }

        if (_signalVisibilityInfo.ContainsKey(signalName))
        {
            return _signalVisibilityInfo[signalName];
        }

        return null;
    }

    public void AddOrUpdateSignalVisibility(String signalName, Boolean value)
    {
        _signalVisibilityInfo ??= new Dictionary<string, bool>();

        if (_signalVisibilityInfo.ContainsKey(signalName))
        {
            _signalVisibilityInfo[signalName] = value;
        }
        else
        {
            _signalVisibilityInfo.Add(signalName, value);
        }
    }

    public void RemoveSignalVisibility(String signalName)
    {
        if (_signalVisibilityInfo.ContainsKey(signalName))
        {
            _signalVisibilityInfo.Remove(signalName);
        }
    }

    /// <summary>
    /// When several signals share a channel, the first match in dictionary enumeration order wins.
    /// An empty string means there was no match or no map.
    /// </summary>
    public string GetSignalNameFromChannelNumber(int channel)
    {
        if (_signalChannelInfo == null)
        {
            return string.Empty;
        }

        if (_signalChannelInfo.ContainsValue(channel))
        {
            return _signalChannelInfo.FirstOrDefault(s => s.Value == channel).Key;
        }

        return string.Empty;
    }

    /// <summary>
    /// -1 marks an unknown name or a missing map; CreateDto writes it unchanged into the channel
    /// list.
    /// </summary>
    public int GetSignalChannelNumber(string signalName)
    {
        if (_signalChannelInfo == null)
        {
            return -1;
        }

        if (_signalChannelInfo.ContainsKey(signalName))
        {
            return _signalChannelInfo[signalName];
        }

        return -1;
    }

    public void AddOrUpdateSignalChannelNumber(String signalName, int value)
    {
        _signalChannelInfo ??= new Dictionary<string, int>();

        if (_signalChannelInfo.ContainsKey(signalName))
        {
            _signalChannelInfo[signalName] = value;
        }
        else
        {
            _signalChannelInfo.Add(signalName, value);
        }
    }

    public void RemoveSignalChannelNumber(String signalName)
    {
        if (_signalChannelInfo.ContainsKey(signalName))
        {
            _signalChannelInfo.Remove(signalName);
        }
    }

    public void SetPWThreshold(double threshold)
    {
        _pWThreshold = threshold;
    }

    public double? GetPWThreshold()
    {
        return _pWThreshold;
    }

    public void SetFilterWindowLength(int filterWindowLength)
    {
        _filterWindowLength = filterWindowLength;
    }

    public int? GetFilterWindowLength()
    {
        return _filterWindowLength;
    }

    /// <summary>
    /// Gets the sweep by name.
    /// </summary>
    /// <param name="name">The sweep name</param>
    /// <returns>sweep with a given name.</returns>
    public Sweep GetSweepByName(string name)
    {
        // The cast requires _sweeps to be a List<Sweep>. Find gives null when no sweep has the
        // name.
        return (_sweeps as List<Sweep>).Find(x => x.Name == name);
    }

    /// <summary>
    /// Adds the sweep.
    /// </summary>
    /// <param name="sweep">The sweep.</param>
    public void AddSweep(Sweep sweep)
    {
        // Signals are kept sorted by name inside each sweep. The sweep's start time is not added
        // to _sweepStartTimes, so if that list is already built it has to be extended separately
        // with AddSweepStartTime.
        sweep.SortSignalsByName();
        _sweeps.Add(sweep);
    }

    public void RemoveSweep(Sweep sweep)
    {
        _sweeps.Remove(sweep);
        // Removes only the first start time equal to this sweep's, so when two sweeps share a
        // start time, one entry remains.
        _sweepStartTimes.Remove(sweep.StartTime);
    }

    public IList<double> GetSweepStartTimes()
    {
        // Built from the sweeps on the first call and cached; later AddSweep calls do not update
        // the cached list.
        return _sweepStartTimes ??= _sweeps.Select(sweep => sweep.StartTime).ToList();
    }

    public void AddSweepStartTime(double startTime)
    {
        _sweepStartTimes ??= new List<double>();

        _sweepStartTimes.Add(startTime);
    }

    public void CloneSweepStartTimes(IList<double> sweepStartTimes)
    {
        // Replaces any existing list with a new one holding the given times in order.
        _sweepStartTimes = new List<double>();
        foreach (var t in sweepStartTimes)
        {
            _sweepStartTimes.Add(t);
        }
    }

    public int GetCountOfSignals()
    {
        // Counts only the first sweep's signals, so every sweep is taken to hold the same set.
        // Returns 0 when there are no sweeps or the list is null.
        if (_sweeps is { Count: > 0 })
        {
            return _sweeps[0].GetAllSignals().Count;
        }
        return 0;
    }

    /// <summary>
    /// Fills gaps in this project from source. Zero sampling settings and a missing start-time list
    /// are taken over, and signals this project lacks are added to the matching sweeps. Visibility
    /// entries are not merged.
    /// </summary>
    public void Merge(Project source)
    {
        if (SamplingPeriod == 0)
        {
            SamplingPeriod = source.SamplingPeriod;
        }

        if (NumberOfSamplesInSweep == 0)
        {
            NumberOfSamplesInSweep = source.NumberOfSamplesInSweep;
        }

        if (_sweepStartTimes == null)
        {
            IList<double> newSweepStartTimes = source.GetSweepStartTimes();

            CloneSweepStartTimes(newSweepStartTimes);
        }

        if (_sweeps.Count == 0)
        {
            (_sweeps as List<Sweep>).AddRange(source._sweeps);
        }
        else
        {
            foreach (Sweep sweep in _sweeps)
            {
                // Sweeps are matched by exact start time, not by position. Example: local sweeps
                // at 0.0 and 2.5 with source times [2.5, 0.0] map 0.0 to source sweep 1. Each
                // local start time must appear in source's list, because IndexOf otherwise gives
                // -1 and GetSignalsInSweep then throws.
                int srcSweepNum = source.GetSweepStartTimes().IndexOf(sweep.StartTime);
                IList<Signal> signals = source.GetSignalsInSweep(srcSweepNum);
                foreach (var signal in signals)
                {
                    // A signal already present by name keeps its own data; only missing names are
                    // added.
                    if (sweep.GetSignalByName(signal.Name) == null)
                        sweep.AddSignal(signal);
                }
                sweep.SortSignalsByName();
            }
        }

        foreach (var key in source._signalChannelInfo.Keys)
        {
            // Channel numbers are added for new names only; an existing name keeps its own number
            // even when source's number differs.
            if (!_signalChannelInfo.ContainsKey(key))
            {
                _signalChannelInfo.Add(key, source._signalChannelInfo[key]);
            }
        }
    }

    /// <summary>
    /// Produces the flat form the ProjectDto constructor reads back. SignalValues holds every point
    /// of every signal, sweep by sweep, in each sweep's signal order. With useFilteredValues, each
    /// signal must have filtered data set up through InitFilteredData, because GetFilteredData is
    /// read without a null check.
    /// </summary>
    public ProjectDto CreateDto(bool useFilteredValues = false)
    {
        var dto = new ProjectDto
        {
            Version = Version,
            AcqSettings = AcqSettings,
            NumberOfSweeps = GetSweepCount(),
            NumberOfSignalsInSweep = GetCountOfSignals(),
            NumberOfSamplesInSweep = NumberOfSamplesInSweep,
            SamplingPeriod = SamplingPeriod,
            SignalNames = GetAllSignalNames().ToList(),
            SweepStartTimes = GetSweepStartTimes(),
            NumberOfWells = NumberOfWells,
            AreArtifactsRemoved = AreArtifactsRemoved,
            PWTreshold = GetPWThreshold(),
            FilterWindowLength = GetFilterWindowLength(),
            InputSignalOffset = InputSignalOffset,
            SweepOffset = SweepOffset,
            Metadata = ExpandoSerializerJSON.Serialize(Metadata),
            OverlappedProjects = _overlappedProjects.Select(p => p.CreateDto()).ToList(),
            OverlapOffset = OverlapOffset,
            ScalingFactor = ScalingFactor,
            ProjectColor = ProjectColor,
            Name = Name,
            IsHidden = IsHidden
        };

        // Cursors.
        var cursorTags = new List<string>();
        var cursorTimes = new List<double>();
        var cursorSweeps = new List<int>();

        // Baseline and ROI cursors are saved only from sweep number 1; other tags are saved from
        // every sweep. Example: a Baseline cursor on sweep 3 is dropped, while one on sweep 1 is
        // kept.
        foreach (var cursor in GetAllCursors().Where(cursor => cursor.SweepNumber == 1 || (cursor.Tag != StaticCursorTag.Baseline.ToString() && cursor.Tag != StaticCursorTag.ROI.ToString())))
        {
            cursorTags.Add(cursor.Tag);
            cursorTimes.Add(cursor.Time);
            cursorSweeps.Add(cursor.SweepNumber);
        }

        dto.CursorTags = cursorTags;
        dto.CursorTimes = cursorTimes;
        dto.CursorSweeps = cursorSweeps;

        var signalVisibilityInfo = new List<bool?>();
        var signalLPFInfo = new List<bool?>();
        var signalChannelInfo = new List<int>();

        // The per-signal lists follow dto.SignalNames order. Visibility is null for a name with no
        // entry, and the channel is -1 for a name with no channel.
        foreach (var signalName in dto.SignalNames)
        {
            signalVisibilityInfo.Add(GetSignalVisibility(signalName));
            signalLPFInfo.Add(true); // Always defaults to ON
            signalChannelInfo.Add(GetSignalChannelNumber(signalName));
        }

        dto.SignalVisibilityInfo = signalVisibilityInfo;
        dto.SignalLPFInfo = signalLPFInfo;
        dto.SignalChannelInfo = signalChannelInfo;

        var signalValues = new List<double>();

        foreach (var sweep in GetAllSweeps())
        {
            foreach (var signal in sweep.GetAllSignals())
            {
                var values = useFilteredValues ? signal.GetFilteredData().Voltage : signal.GetVoltagePoints();

                foreach (var value in values)
                {
                    signalValues.Add(value);
                }
            }
        }

        // Time is taken from ProjectHelper.TimePoints, not from this project's signals.
        dto.Time = ProjectHelper.TimePoints;
        dto.SignalValues = signalValues;

        return dto;
    }

    /// <summary>
    /// Builds the seed DTO that the list constructor uses. It carries the same sizes, names, start
    /// times and settings as CreateDto, but no cursors, no signal values or time, every signal
    /// visible, and no ScalingFactor or IsHidden. Overlaid projects inside it still go through the
    /// full CreateDto.
    /// </summary>
    public ProjectDto CreateOverlapDto()
    {
        var dto = new ProjectDto
        {
            Version = Version,
            AcqSettings = AcqSettings,
            NumberOfSweeps = GetSweepCount(),
            NumberOfSignalsInSweep = GetCountOfSignals(),
            NumberOfSamplesInSweep = NumberOfSamplesInSweep,
            SamplingPeriod = SamplingPeriod,
            SignalNames = GetAllSignalNames().ToList(),
            SweepStartTimes = GetSweepStartTimes(),
            NumberOfWells = NumberOfWells,
            AreArtifactsRemoved = AreArtifactsRemoved,
            PWTreshold = GetPWThreshold(),
            FilterWindowLength = GetFilterWindowLength(),
            InputSignalOffset = InputSignalOffset,
            SweepOffset = SweepOffset,
            Metadata = ExpandoSerializerJSON.Serialize(Metadata),
            OverlappedProjects = _overlappedProjects.Select(p => p.CreateDto()).ToList(),
            OverlapOffset = OverlapOffset,
            ProjectColor = ProjectColor,
            Name = Name
        };

        // Cursors.
        var cursorTags = new List<string>();
        var cursorTimes = new List<double>();
        var cursorSweeps = new List<int>();

        // Empty cursor lists, rather than null ones, let the DTO constructor's cursor loop run and
        // add nothing.
        dto.CursorTags = cursorTags;
        dto.CursorTimes = cursorTimes;
        dto.CursorSweeps = cursorSweeps;

        var signalVisibilityInfo = new List<bool?>();
        var signalLPFInfo = new List<bool?>();
        var signalChannelInfo = new List<int>();

        foreach (var signalName in dto.SignalNames)
        {
            signalVisibilityInfo.Add(true); // Always defaults to ON
            signalLPFInfo.Add(true); // Always defaults to ON
            signalChannelInfo.Add(GetSignalChannelNumber(signalName));
        }

        dto.SignalVisibilityInfo = signalVisibilityInfo;
        dto.SignalLPFInfo = signalLPFInfo;
        dto.SignalChannelInfo = signalChannelInfo;

        return dto;
    }
}
