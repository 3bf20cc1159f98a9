/*
 * Describes a plate as rows and columns of wells, each tied to a hardware channel from a fixed
 * 96-entry table of eight rows of twelve. Wells are built from the table, taken from a caller's
 * list, or shared with another definition.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using log4net;

namespace Melletor.Common.Domain
{
    [DataContract]
    public class WellPlateDefinition
    {
        [DataMember]
        public int NumberOfRows { get; set; }
        [DataMember]
        public int NumberOfColumns { get; set; }
        
        [DataMember]
        public List<WellDefinition> Wells { get; set; }
        
        /// <summary>
        /// These are not data members, so serialization leaves them out.
        /// </summary>
        public ObservableCollection<WellDefinition> SelectedWells { get; set; }
        public ObservableCollection<WellDefinition> AvailableWells { get; set; }

        /// <summary>
        /// The table is read in row-major order: the well at row r, column c uses entry r*12 + c,
        /// and the letters mark the plate rows.
        /// </summary>
        private readonly List<int> _channelConfig = new List<int>
                                        {
                                            23,66,89,44,40,91,28,75,69,79,16,24, //A
                                            22,67,93,45,41,90,30,74,68,78,17,25, //B
                                            21,64,94,46,42,88,29,73,71,77,18,26, //C
                                            20,65,95,47,43,92,31,72,70,76,19,27, //D
                                            63,61,80,39,35,84,7, 56,52, 9, 48, 0, //E
                                            14,13,81,38,34,85,5, 57,53, 8, 49, 1, //F
                                            60,12,82,37,33,86,6, 58,54, 11,50, 2, //G
                                            62,15,83,36,32,87,4, 59,55, 10,51, 3  //H
                                        };


        public WellPlateDefinition(int columns, int rows)
        {
            NumberOfColumns = columns;
            NumberOfRows = rows;
            Wells = new List<WellDefinition>();

            SelectedWells = new ObservableCollection<WellDefinition>();
            AvailableWells = new ObservableCollection<WellDefinition>();

            //load defaults
            for (var wellIndex = 0; wellIndex < rows*columns; wellIndex++)
            {
                // With 12 columns, index 13 gives row 1, column 1; more than 96 wells overruns the
                // table and throws ArgumentOutOfRangeException.
                var channel = _channelConfig[wellIndex];
                Wells.Add(new WellDefinition(channel, wellIndex/columns, wellIndex%columns));
            }
        }

        public WellPlateDefinition(WellPlateDefinition wpd)
        {
            NumberOfColumns = wpd.NumberOfColumns;
            NumberOfRows = wpd.NumberOfRows;
            // Assigns references, so both definitions share the same lists, and a change made
            // through one shows in the other.
            Wells = wpd.Wells;
            SelectedWells = wpd.SelectedWells;
            AvailableWells = wpd.AvailableWells;
        }

        public WellPlateDefinition(int columns, int rows, List<WellDefinition> wells, bool loadDefaultPinout = false)
        {
            NumberOfColumns = columns;
            NumberOfRows = rows;
            SelectedWells = new ObservableCollection<WellDefinition>(); 
            AvailableWells = new ObservableCollection<WellDefinition>();
            
            Wells = wells;

            if (loadDefaultPinout)
            {
                for (var i = 0; i < wells.Count; i++)
                {
                    var well = wells[i];
                    // The index assumes twelve columns per row, so row 2, column 3 reads entry 27;
                    // the channel is written into the caller's WellDefinition objects.
                    well.Channel = _channelConfig[(well.RowNumber*12 + well.ColumnNumber)];
                }
            }
        }

        /// <summary>
        /// DataContractSerializer creates the object without running a constructor, so the
        /// unserialized collections are made here; Wells gets an empty list, which the stored value
        /// replaces if the data has one.
        /// </summary>
        [OnDeserializing]
        public void OnDeserializing( System.Runtime.Serialization.StreamingContext context )
        {
            if (Wells == null)
                Wells = new List<WellDefinition>();

            SelectedWells = new ObservableCollection<WellDefinition>();
            AvailableWells = new ObservableCollection<WellDefinition>();
        }
    }
}
