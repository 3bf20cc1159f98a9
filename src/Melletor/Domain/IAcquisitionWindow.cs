using System;

namespace Melletor.Domain
{
    /// <summary>
    /// The acquisition window as the view-model drives it.
    /// </summary>
    public interface IAcquisitionWindow
    {
        event EventHandler RunButtonClicked;

        event EventHandler StopButtonClicked;

        event EventHandler Closed;

        bool? ShowDialog();

        void Close();

        string GetAutoSavePath();

        string GetFileNamePrefix();

        bool GetAutoSaveWaveform();

        bool GetAutoSaveProject();

        bool GetAutoSaveExcel();
    }
}
