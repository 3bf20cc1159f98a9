/*
 * Sizes chart Y axes from signal data, builds the well plate selection for the loaded project, and
 * keeps a DataTable of cursor details in step with the cursors and charts. GetChartModelYExtent
 * scans one signal's filtered voltages over every sweep, scaled per project, and ZoomChartModel
 * applies a range to the chart's single left linear axis. CreateCursorDetailsDataGridItemSource
 * must build the table before cursor rows are added or updated. Rows are keyed by cursor Guid, and
 * in Sweep mode each chart name has its own voltage column, filled from the first series of the
 * visible or hidden chart model.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using OxyPlot.Axes;
using OxyPlot.Series;
using Melletor.Common;
using Melletor.Common.Domain;
using Melletor.Common.Infrastructure;
using Melletor.Controls;
using Melletor.Infrastructure;

namespace Melletor.ViewModel
{
  public partial class MainViewModel : ObservableRecipient, INotifyPropertyChanged
  {
    private void ZoomChartModel(ChartModel chartModel, double ymin, double ymax)
    {
      // The zoom is applied only when the left axis is a LinearAxis; SingleOrDefault throws if
      // more than one axis sits on the left.
      if (chartModel.PlotModel.Axes.Where(a => a.Position == AxisPosition.Left).SingleOrDefault() is LinearAxis linearAxis)
      {
        linearAxis.Zoom(ymin, ymax);
      }
    }

    /// <summary>
    /// Returns the overall minimum, the overall maximum and the largest span within one project.
    /// For example, if project A spans 0 to 2 and project B spans 1 to 5, the result is (0, 5, 4).
    /// With no left linear axis, the starting sentinels are returned unchanged.
    /// </summary>
    private (double, double, double) GetChartModelYExtent(ChartModel chartModel)
    {
      var minData = double.MaxValue;
      var maxData = double.MinValue;
      var maxDistance = double.MinValue;

      if (chartModel.PlotModel.Axes.Where(a => a.Position == AxisPosition.Left).SingleOrDefault() is LinearAxis leftAxis)
      {
        var projects = new List<Project>();
        // Every overlapped project is scanned, so the extent fits all overlaid traces and not only
        // the current one.
        if (CurrentProject.IsOverlappedProject)
          projects.AddRange(CurrentProject.GetOverlappedProjects());
        else
          projects.Add(CurrentProject);

        foreach (var project in projects)
        {
          var singleMinData = double.MaxValue;
          var singleMaxData = double.MinValue;

          var sweeps = project.GetAllSweeps();
          foreach (var sweep in sweeps)
          {
            var signal = sweep.GetSignalByName(chartModel.Name);
            var signalVoltages = signal.GetFilteredData().Voltage;
            if (signalVoltages.Count > 0)
            {
              // Each value is multiplied by the project's ScalingFactor, so the extent matches the
              // scaled values rather than the raw samples.
              singleMinData = Math.Min(singleMinData, signalVoltages.Min() * project.ScalingFactor);
              singleMaxData = Math.Max(singleMaxData, signalVoltages.Max() * project.ScalingFactor);
            }
          }
          minData = Math.Min(singleMinData, minData);
          maxData = Math.Max(singleMaxData, maxData);
          // The span is measured inside each project, so an offset between overlaid projects does
          // not widen it.
          maxDistance = Math.Max(singleMaxData - singleMinData, maxDistance);
        }
      }
      return (minData, maxData, maxDistance);
    }

    //웰 팩 생성또는 다시 만들기
    private WellPlateDefinition CreateSelectionWellPlateFromLoadedProject()
    {
      // A well count of zero triggers a guess from the signal names in sweep 0, skipping the
      // signal named Constants.ExcSignalName. Each name is read as a row letter followed by a
      // column number. A row after "H" or a column above 12 (for example "I3" or "A13") sets 384
      // wells. Scanning stops at the first name whose remainder is not a number.
      if (CurrentProject.NumberOfWells == 0)
      {
        foreach (var signal in CurrentProject.GetSignalsInSweep(0).Where(s => s.Name != Constants.ExcSignalName).OrderByDescending(s => s.Name).ToList())
        {
          var rowChar = signal.Name.Substring(0, 1);
          var colNum = -1;
          if (int.TryParse(signal.Name.Substring(1), out colNum))
          {
            if ((rowChar.CompareTo("H") > 0) || (colNum > 12))
            {
              CurrentProject.NumberOfWells = 384;
              break;
            }
          }
          else
            break;
        }
      }

      // If the guess found nothing, the user picks the count in a modal dialog owned by the main
      // window.
      if (CurrentProject.NumberOfWells == 0)
      {
        var wellNumberSelectionWindow = new WellNumberSelectionWindow() { Owner = Application.Current.MainWindow };
        wellNumberSelectionWindow.ShowDialog();
        CurrentProject.NumberOfWells = wellNumberSelectionWindow.GetNumberOfWells();
      }

      var wellPlateDefinition = ProjectHelper.CreateWellPlateFromConfig(CurrentProject.NumberOfWells);

      // A signal with null visibility is left off the plate. Any other signal whose name matches a
      // well's ToString becomes available, and it is also selected when its visibility is true.
      foreach (var signalName in CurrentProject.GetAllSignalNames())
      {
        var signalIsVisible = CurrentProject.GetSignalVisibility(signalName);
        if (signalIsVisible != null)
        {
          var well = wellPlateDefinition.Wells.Where(w => w.ToString() == signalName).SingleOrDefault();
          if (well != null)
          {
            wellPlateDefinition.AvailableWells.Add(well);
            if (signalIsVisible == true)
              wellPlateDefinition.SelectedWells.Add(well);
          }
        }
      }
      return wellPlateDefinition;
    }


    //Cursor details data grid 생성
    private void CreateCursorDetailsDataGridItemSource()
    {
      if (CurrentProject != null)
      {
        DataTable dt = new DataTable();
        dt.Columns.Add("Id", typeof(Guid));
        // The Guid primary key lets the update method map each row back to its cursor.
        dt.PrimaryKey = new DataColumn[] { dt.Columns[0] };
        if (Constants.CurrentApplicationMode == ApplicationMode.Event)
        {
          // Only Event mode has a Signal column, and AddCursorToCursorDetailsDataGrid fills it
          // from its signalName argument.
          dt.Columns.Add("Signal", typeof(string));
        }
        dt.Columns.Add("Time", typeof(double));
        dt.Columns.Add("Tag", typeof(string));
        dt.Columns.Add("Sweep", typeof(Int32));

        // Sweep mode gets one voltage column per signal. The add and update methods write to these by
        // chart name.
        if (Constants.CurrentApplicationMode == ApplicationMode.Sweep)
        {
          var signalNames = CurrentProject.GetAllSignalNames();
          foreach (var signalName in signalNames)
          {
            dt.Columns.Add(signalName, typeof(double));
          }
        }
        CursorDetailsDataGridItemSource = dt;
      }
    }

    //Cursor details data grid 값 update
    private void UpdateCursorDetailsTableData()
    {
      SetBusyState(true);
      if (CursorDetailsDataGridItemSource == null) return;
      foreach (DataRow row in CursorDetailsDataGridItemSource.Rows)
      {
        // Time is rounded to one decimal, and voltages are rounded to five.
        var cursor = CurrentProject.GetCursorByID((Guid)row["Id"]);
        row["Time"] = Math.Round(cursor.Time, 1);
        row["Sweep"] = cursor.SweepNumber;
        if (Constants.CurrentApplicationMode == ApplicationMode.Sweep)
        {
          foreach (var signalInfo in SignalCollection)
          {
            // The chart is looked up in the visible or hidden list according to the signal's
            // IsVisible; First throws if no chart has that name.
            var chartModel = signalInfo.IsVisible ? 
                ChartModels.Where(cm => cm.Name == signalInfo.Name).First() :
                HiddenChartModels.Where(cm => cm.Name == signalInfo.Name).First();
            row[chartModel.Name] =
                Math.Round(LineSeriesHelper.GetVoltage(cursor.Time, chartModel.PlotModel.Series[0] as MelletorLineSeries), 5);
          }
        }
      }
    }

    //Cursor details data grid +
    private void AddCursorToCursorDetailsDataGrid(Cursor cursorInfo, string signalName = "")
    {
      // A cursor whose Id already has a row is ignored, so repeated adds create no duplicates.
      if (!CursorDetailsDataGridItemSource.AsEnumerable().Any(r => r.Field<Guid>("Id") == cursorInfo.CursorID))
      {
        DataRow row = CursorDetailsDataGridItemSource.NewRow();
        row["Id"] = cursorInfo.CursorID;
        row["Time"] = Math.Round(cursorInfo.Time, 1);
        row["Tag"] = cursorInfo.Tag;
        row["Sweep"] = cursorInfo.SweepNumber;
        if (Constants.CurrentApplicationMode == ApplicationMode.Sweep)
        {
          foreach (var signalInfo in SignalCollection)
          {
            var chartModel = signalInfo.IsVisible ?
                ChartModels.Where(cm => cm.Name == signalInfo.Name).First() :
                HiddenChartModels.Where(cm => cm.Name == signalInfo.Name).First();
            row[chartModel.Name] =
                Math.Round(LineSeriesHelper.GetVoltage(cursorInfo.Time, chartModel.PlotModel.Series[0] as MelletorLineSeries), 5);
          }
        }
        else
          row["Signal"] = signalName;
        CursorDetailsDataGridItemSource.Rows.Add(row);

        // The DataRowView that wraps the new row is found in DefaultView and added to the grid's
        // selected items, so a cursor that is already selected also appears selected in the table.
        if (SelectedCursors.Contains(cursorInfo))
        {
          DataRowView drv = null;
          foreach (DataRowView v in CursorDetailsDataGridItemSource.DefaultView)
          {
            if (v.Row == row)
            {
              drv = v;
              break;
            }
          }
          CursorDetailsDataGridSelectedItems.Add(drv);
        }
      }
    }
  }
}
