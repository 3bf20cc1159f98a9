/*
 * Describes one well of a plate by acquisition channel, zero-based row and column, and the gain
 * and offset applied to its signal. Each serialized property raises PropertyChanged on change, and
 * Name turns row and column into a label such as "A01" for display.
 */
using System.Data;
using System.Runtime.Serialization;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Melletor.Common.Domain
{
    [DataContract]
    public class WellDefinition : INotifyPropertyChanged
    {
        private int _channel;
        private int _rowNumber;
        private int _columnNumber;
        private double _gain;
        private double _offset;

        /// <summary>
        /// The CallerMemberName parameter supplies "Channel" here, and the same holds for each
        /// setter below, so no literal names are passed.
        /// </summary>
        [DataMember]
        public int Channel
        {
            get => _channel;
            set { if (value != _channel) { _channel = value; OnPropertyChanged(); } }
        }

        [DataMember]
        public int RowNumber
        {
            get => _rowNumber;
            set { if (value != _rowNumber) { _rowNumber = value; OnPropertyChanged(); } }
        }

        [DataMember]
        public int ColumnNumber
        {
            get => _columnNumber;
            set { if (value != _columnNumber) { _columnNumber = value; OnPropertyChanged(); } }
        }

        [DataMember]
        public double Gain
        {
            get => _gain;
            set { if (value != _gain) { _gain = value; OnPropertyChanged(); } }
        }

        [DataMember]
        public double Offset
        {
            get => _offset;
            set { if (value != _offset) { _offset = value; OnPropertyChanged(); } }
        }
    
        
        /// <summary>
        /// Read-only label recomputed from ToString; a RowNumber or ColumnNumber change raises only
        /// that property's own notification, not one for Name.
        /// </summary>
        public string Name
        {
            get => this.ToString();
            private set { }
        }

        public DataTable SignalCollection { get; set; }

        /// <summary>
        /// Row and column are written to the fields directly, so construction raises no events;
        /// Gain starts at 1 and Offset at 0.
        /// </summary>
        public WellDefinition(int channel, int rowNumber, int columnNumber)
        {
            this._channel = channel;
            this._rowNumber = rowNumber;
            this._columnNumber = columnNumber;

            this.Gain = 1;
            this.Offset = 0;
        }

        public override string ToString()
        {
            // Row 0 maps to 'A', row 2 to 'C'; the column is one-based with two digits, so row 2,
            // column 11 gives "C12", and column 99 gives three digits ("C100").
            return ((char)(65 + _rowNumber)).ToString() + (_columnNumber + 1).ToString("D2");
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
