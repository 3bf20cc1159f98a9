using System;
using System.Collections.Generic;
using System.Linq;
using Melletor.Common.Domain;

namespace Melletor.Domain
{
    /// <summary>
    /// A run requested from the acquisition window: one protocol per quadrant key of the well map,
    /// in key order, each over the channels of its wells. AcqProtocols, SelectedQuadrants and
    /// SelectedWells are parallel lists.
    /// </summary>
    public class AcquisitionEventArgs : EventArgs
    {
        public AcquisitionEventArgs(int numSweeps, int sweepDurationMs, int samplingRate, double inputRange, int delayStart,
            bool delayBetweenQuadrants, Dictionary<int, List<WellDefinition>> quadrantWells, bool isDemoMode, bool extendFirstPulse,
            int firstStart, int firstDuration, double firstAmplitude, bool secondEnabled, int secondStart, int secondDuration,
            double secondAmplitude, int secondOffset, int intensityMod, int intensityConstA, int intensityConstB, int indexMod,
            int indexConstA, int indexConstB, int decimationFactor, bool eventMode, int multiplex)
        {
            AcqProtocols = new List<AcquisitionProtocol>();
            SelectedQuadrants = new List<int>();
            SelectedWells = new List<List<WellDefinition>>();

            var quadrants = quadrantWells.Keys.OrderBy(q => q).ToList();
            foreach (var quadrant in quadrants)
            {
                var wells = quadrantWells[quadrant];
                // Key 0 holds the wells of a 96-well plate; keys 1 to 4 are the quadrants of a
                // 384-well plate.
                AcqProtocols.Add(new AcquisitionProtocol(numSweeps, sweepDurationMs, samplingRate, inputRange, delayStart,
                    delayBetweenQuadrants, wells.Select(w => w.Channel).ToArray(), isDemoMode, extendFirstPulse, firstStart,
                    firstDuration, firstAmplitude, secondEnabled, secondStart, secondDuration, secondAmplitude, secondOffset,
                    intensityMod, intensityConstA, intensityConstB, indexMod, indexConstA, indexConstB, decimationFactor, eventMode,
                    quadrant == quadrants.First(), quadrant == quadrants.Last(), quadrant == 0 ? 96 : 384, quadrant.ToString(),
                    null, null, multiplex));
                SelectedQuadrants.Add(quadrant);
                SelectedWells.Add(wells);
            }
        }

        public AcquisitionSettings AcquisitionSettings { get; set; }

        public List<AcquisitionProtocol> AcqProtocols { get; }

        public List<int> SelectedQuadrants { get; }

        public List<List<WellDefinition>> SelectedWells { get; }
    }
}
