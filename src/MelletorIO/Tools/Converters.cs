/*
 * Turns a group of event mode results into one aggregate holding the mean and population standard
 * deviation of each measure, counting only the items flagged for inclusion. One pass sums the
 * included values, and a second sums squared deviations from those means. Cycle length uses only
 * items with a nonzero length. The returned list holds one EventModeResultAggregate whose measure
 * lists are [mean, SD] pairs, along with an inclusion flag and a beat rate; input that is not an
 * IList gives an empty list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Melletor.IO.Domain;

namespace Melletor.IO.Tools
{
    /// <summary>
    /// Defines set of methods that could help in views in Melletor
    /// </summary>
    public class Converters
    {
        /// <summary>
        /// Converter used for aggregating the results
        /// </summary>
        /// <param name="value">The value we will be aggregating</param>
        /// <returns>Aggregated result</returns>
        public static object GroupsToAverageConverter(object value)
        {
            // Declared as a list of aggregates, so the non-list case returns an empty list rather
            // than null.
            IList ret = new List<EventModeResultAggregate>();
            if (value is IList)
            {
                var lst = value as IList;
                // Start and end begin at the extremes, so the first included item sets both,
                // leaving the earliest start and latest end.
                EventModeResult avg = new EventModeResult()
                {
                    StartTime = double.MaxValue,
                    EndTime = double.MinValue
                };
                EventModeResult sd = new EventModeResult();
                var aggregator = new EventModeResultAggregate();

                // An empty list fails here, and every element must be an EventModeResult or the
                // loop cast fails.
                string name = (lst[0] as EventModeResult).Name;
                // Names follow the same [mean, SD] order as every measure list.
                aggregator.Name = new List<string>() { name + " mean", name + " SD" };
                int i = 0;
                int cycleCount = 0;
                foreach (EventModeResult item in lst)
                {
                    // .Value throws when an item's flag is null, so each item must be set to true
                    // or false.
                    if (item.IsIncludedInAggregateResults.Value)
                    {
                        if (item.StartTime < avg.StartTime)
                            avg.StartTime = item.StartTime;
                        if (item.EndTime > avg.EndTime)
                            avg.EndTime = item.EndTime;
                        avg.APD += item.APD;
                        avg.DI += item.DI;
                        avg.APD20 += item.APD20;
                        avg.APD30 += item.APD30;
                        avg.APD50 += item.APD50;
                        avg.APD80 += item.APD80;
                        avg.APD90 += item.APD90;
                        avg.DF += item.DF;
                        avg.Tp += item.Tp;
                        avg.Vp += item.Vp;
                        avg.Tmin += item.Tmin;
                        avg.Vmin += item.Vmin;
                        avg.RiseTime += item.RiseTime;
                        avg.CycleLength += item.CycleLength;
                        // Items with cycle length 0 still count toward i and every other mean.
                        if (item.CycleLength != 0) cycleCount++;
                        i++;
                    }
                }
                // With no included items, i is 0 and each mean becomes NaN.
                avg.APD /= i;
                avg.DI /= i;
                avg.APD20 /= i;
                avg.APD30 /= i;
                avg.APD50 /= i;
                avg.APD80 /= i;
                avg.APD90 /= i;
                avg.DF /= i;
                avg.Tp /= i;
                avg.Vp /= i;
                avg.Tmin /= i;
                avg.Vmin /= i;
                avg.RiseTime /= i;
                // Cycle length is averaged over the included items that have one (not 0): a
                // signal's last beat bounds no interval.
                avg.CycleLength /= cycleCount;

                // The second pass needs the finished means, so it cannot be merged with the first.
                foreach (EventModeResult item in lst)
                {
                    if (item.IsIncludedInAggregateResults.Value)
                    {
                        // Deviations are divided by i, not i - 1, which gives the population SD:
                        // APD values 100 and 110 give mean 105 and SD sqrt((25 + 25) / 2) = 5.
                        sd.APD += Math.Pow((item.APD - avg.APD), 2);
                        sd.DI += Math.Pow((item.DI - avg.DI), 2);
                        sd.APD20 += Math.Pow((item.APD20 - avg.APD20), 2);
                        sd.APD30 += Math.Pow((item.APD30 - avg.APD30), 2);
                        sd.APD50 += Math.Pow((item.APD50 - avg.APD50), 2);
                        sd.APD80 += Math.Pow((item.APD80 - avg.APD80), 2);
                        sd.APD90 += Math.Pow((item.APD90 - avg.APD90), 2);
                        sd.DF += Math.Pow((item.DF - avg.DF), 2);
                        sd.Tp += Math.Pow((item.Tp - avg.Tp), 2);
                        sd.Vp += Math.Pow((item.Vp - avg.Vp), 2);
                        sd.Tmin += Math.Pow((item.Tmin - avg.Tmin), 2);
                        sd.Vmin += Math.Pow((item.Vmin - avg.Vmin), 2);
                        sd.RiseTime += Math.Pow((item.RiseTime - avg.RiseTime), 2);
                        if (item.CycleLength != 0)
                            sd.CycleLength += Math.Pow((item.CycleLength - avg.CycleLength), 2);
                    }
                }

                sd.APD = Math.Sqrt(sd.APD / i);
                sd.DI = Math.Sqrt(sd.DI / i);
                sd.APD20 = Math.Sqrt(sd.APD20 / i);
                sd.APD30 = Math.Sqrt(sd.APD30 / i);
                sd.APD50 = Math.Sqrt(sd.APD50 / i);
                sd.APD80 = Math.Sqrt(sd.APD80 / i);
                sd.APD90 = Math.Sqrt(sd.APD90 / i);
                sd.DF = Math.Sqrt(sd.DF / i);
                sd.Tp = Math.Sqrt(sd.Tp / i);
                sd.Vp = Math.Sqrt(sd.Vp / i);
                sd.Tmin = Math.Sqrt(sd.Tmin / i);
                sd.Vmin = Math.Sqrt(sd.Vmin / i);
                sd.RiseTime = Math.Sqrt(sd.RiseTime / i);
                // Cycle length spread uses the same items as its mean.
                sd.CycleLength = Math.Sqrt(sd.CycleLength / cycleCount);
                // The flag reads true when every item was included, false when none were, and null
                // for a mix.
                if (i == lst.Count)
                    avg.IsIncludedInAggregateResults = true;
                else if (i == 0)
                    avg.IsIncludedInAggregateResults = false;
                else
                    avg.IsIncludedInAggregateResults = null;
                aggregator.APD = new List<double>() { avg.APD, sd.APD };
                aggregator.DI = new List<double>() { avg.DI, sd.DI };
                aggregator.APD20 = new List<double>() { avg.APD20, sd.APD20 };
                aggregator.APD30 = new List<double>() { avg.APD30, sd.APD30 };
                aggregator.APD50 = new List<double>() { avg.APD50, sd.APD50 };
                aggregator.APD80 = new List<double>() { avg.APD80, sd.APD80 };
                aggregator.APD90 = new List<double>() { avg.APD90, sd.APD90 };
                aggregator.DF = new List<double>() { avg.DF, sd.DF };
                aggregator.RiseTime = new List<double>() { avg.RiseTime, sd.RiseTime };
                aggregator.Tp = new List<double>() { avg.Tp, sd.Tp };
                aggregator.Vp = new List<double>() { avg.Vp, sd.Vp };
                aggregator.Tmin = new List<double>() { avg.Tmin, sd.Tmin };
                aggregator.Vmin = new List<double>() { avg.Vmin, sd.Vmin };
                aggregator.IsIncludedInAggregateResults = avg.IsIncludedInAggregateResults;
                // The included item count is divided by the start-to-end span over 1000, then
                // multiplied by 60: ten items with start 0 and end 5000 give 10 / 5 * 60 = 120.
                aggregator.BeatRate = (i / ((avg.EndTime - avg.StartTime) / 1000.0)) * 60;
                aggregator.CycleLength = new List<double>() { avg.CycleLength, sd.CycleLength };
                ret.Add(aggregator);
            }
            return ret;
        }
    }
}
