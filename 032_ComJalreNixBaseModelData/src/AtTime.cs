/*
 * Holds a time of day as separate hour and minute integers, builds lists of them from parallel
 * hour and minute sequences, and compares and prints them field by field.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Com.JalreNix.Base.ModelData
{
    public class AtTime
    {
        public int AtHour { get; private set; }
        public int AtMinute { get; private set; }

        public AtTime(int hour, int minute)
        {
            AtHour = hour;
            AtMinute = minute;
        }
        
        /// <summary>
        /// The hour count sets the result length, and a missing minute becomes 0. Hours [8,17] with
        /// minutes [30] give 8:30 and 17:0, and extra minutes are dropped.
        /// </summary>
        public static IEnumerable<AtTime> AtTimes(IEnumerable<int> atHours, IEnumerable<int> atMinutes)
        {
            var _attimes = new List<AtTime>();
            for (var cnt = 0; cnt < atHours.Count(); cnt++)
            {
                var hrs = atHours.ElementAtOrDefault(cnt);
                var mins = atMinutes.ElementAtOrDefault(cnt);
                _attimes.Add(new AtTime(hrs, mins));
            }
            return _attimes;
        }
        
        public bool Equals(AtTime other)
        {    
            if (other == null) 
                return false;
            
            return this.AtHour == other.AtHour && 
               this.AtMinute == other.AtMinute;
        }

        public override string ToString()
        {
            // No zero padding is applied, so hour 9 and minute 5 print as 9:5.
            return string.Format("{0}:{1}", this.AtHour, this.AtMinute);
        }
    }
}
