/*
 * Summarises recent blood-pressure readings from the shared health parameter list and converts raw
 * sensor values to plotting units. GetMeanBP and GetMedianBP walk the list backwards from its
 * newest entry over a time window and skip entries with a zero systolic or diastolic value. They
 * reduce the rest by average or by GetMedian, and both return 0/0 when nothing qualifies.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Nautilus
{
    public class NautilusCalc
    {
        private static double GetMedian(int[] array)
        {
            // Sorts the caller's array in place. For [140, 120, 130, 125] the middle pair is 125
            // and 130, giving 127.5; an empty array would throw, so callers pass at least one
            // value.
            Array.Sort(array);
            int count = array.Length;
            int middle = count / 2;
            if (count % 2 == 0)
            {
                return ((double)array[middle] + (double)array[middle - 1]) / 2.0;
            }
            return array[middle];
        }

        public static BloodPressure GetMeanBP(int seconds)
        {
            var bp = new BloodPressure(0,0);
            if (App.bleViewModel.nautilusCom.healthParams.Count > 0)
            {
                int index = App.bleViewModel.nautilusCom.healthParams.Count - 1;
                uint currentTime = App.bleViewModel.nautilusCom.healthParams[index].rTime;
                var list = new List<BloodPressure>();
                // currentTime is uint and seconds * 1000 is int, so the subtraction happens in
                // long and cannot wrap. With currentTime 5000 and seconds 10 the bound is -5000,
                // and every entry qualifies until index drops below 0. The walk stops at the first
                // entry older than the bound, so it relies on rTime growing with index.
                while (App.bleViewModel.nautilusCom.healthParams[index].rTime >= currentTime - seconds * 1000)
                {
                    if (App.bleViewModel.nautilusCom.healthParams[index].sbp != 0 && App.bleViewModel.nautilusCom.healthParams[index].dbp != 0)
                    {
                        list.Add(new BloodPressure(App.bleViewModel.nautilusCom.healthParams[index].sbp, App.bleViewModel.nautilusCom.healthParams[index].dbp));
                    }
                    index--;
                    if (index < 0) break;
                }
                if (list.Count != 0)
                {
                    // The cast truncates: an average of 121.7 becomes 121.
                    bp.systolic = (int)list.Average(item => item.systolic);
                    bp.diastolic = (int)list.Average(item => item.diastolic);
                }
            }
            return bp;
        }

        public static BloodPressure GetMedianBP(int seconds)
        {
            var bp = new BloodPressure(0, 0);
            if (App.bleViewModel.nautilusCom.healthParams.Count > 0)
            {
                int index = App.bleViewModel.nautilusCom.healthParams.Count - 1;
                uint currentTime = App.bleViewModel.nautilusCom.healthParams[index].rTime;
                var list = new List<BloodPressure>();
                while (App.bleViewModel.nautilusCom.healthParams[index].rTime >= currentTime - seconds * 1000)
                {
                    if (App.bleViewModel.nautilusCom.healthParams[index].sbp != 0 && App.bleViewModel.nautilusCom.healthParams[index].dbp != 0)
                    {
                        list.Add(new BloodPressure(App.bleViewModel.nautilusCom.healthParams[index].sbp, App.bleViewModel.nautilusCom.healthParams[index].dbp));
                    }
                    index--;
                    if (index < 0) break;
                }
                if (list.Count != 0)
                {
                    bp.systolic = (int)GetMedian(list.Select(item => item.systolic).ToArray());
                    bp.diastolic = (int)GetMedian(list.Select(item => item.diastolic).ToArray());
                }
            }
            return bp;
        }

        public static float convertAS7024ECG(ushort val)
        {
            // A raw 6825 gives (6825 - 6100) / 725 = 1.0.
            return (val - 6100f) / 725f;
        }

        public static float convertAS7024Pulse(ushort val)
        {
            // Only the offset is removed: a raw 6500 gives 500, and a raw value below 6000 gives a
            // negative result because the ushort is promoted to int.
            return (val - 6000);
        }
    }
}
