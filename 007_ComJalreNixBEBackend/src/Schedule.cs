/*
 * Turns an encoded schedule string into a decoded schedule and computes the next run time after a
 * given moment. The constructor calls Decode, which picks one of three modes from the first
 * letter. 'M' repeats every N minutes, optionally skipping a window of hours. 'X' runs on given
 * days of the month, and any other string is the daily form of hours, minutes, weekdays, weeks of
 * the month and months. NextSchedule runs one search per combination of the decoded lists, sorts
 * the results and returns the earliest. A field that fails to decode is recorded with its part
 * name and leaves the schedule inactive.
 */
using Com.JalreNix.Util.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Com.JalreNix.BE.Backend
{
    /// <summary>
    /// Instance state changes after construction only when NextSchedule finds no candidate and
    /// clears Active.
    /// </summary>
    public class Schedule
    {
        /// <summary>
        /// Decoded form of the constructor's string; NextSchedule writes Active = false into it, so
        /// a schedule without candidates stays inactive for later calls.
        /// </summary>
        private Base.ModelData.DecodedSchedule _schedule;
        /// <summary>
        /// Separates fields, e.g. '8,20;0,30;1,2,3,4,5' is hours 8 and 20, minutes 0 and 30, Monday
        /// to Friday; values inside a field use LIST_SEPARATOR.
        /// </summary>
        private const char STRG_SEPARATOR = ';';
        private const char LIST_SEPARATOR = ',';

        // schedular mode
        private const string MODE_M = "M";
        /// <summary>
        /// _decodeMode compares these case-insensitively, so a lowercase 'm' or 'x' also selects
        /// the mode.
        /// </summary>
        private const string MODE_X = "X";

        public const string PART_TIMES = "Hours;Minutes";
        /// <summary>
        /// This and the following names are written into SchedErrorPart, so DbgParseError can name
        /// the field that failed.
        /// </summary>
        public const string PART_HOURS = "Hours";
        public const string PART_MINUTES = "Minutes";
        public const string PART_WDAYS = "Weekdays";
        public const string PART_MWEEKS = "Monthweeks";
        public const string PART_YMONTHS = "Months";
        public const string PART_MDAYS = "MonthDays";
        public const string PART_EXCEPT = "ExceptHours";

        private const String _defaultPart = "";
        /// <summary>
        /// A single 0 is the decoded form of 'every value' for the weekday, month-week and month
        /// lists, and the default for any blank list field.
        /// </summary>
        private static int[] _ALL() { return new int[1] { 0 }; }
        private static int[] _defaultList() { return _ALL(); }
        // Monthweeks only
        private static int[] _ONCEFIRST() { return new int[1] { 6 }; }
        /// <summary>
        /// Marker 5 stands for the last occurrence in once mode and marker 6 for the first;
        /// _decodeMWeeks replaces the parsed list with one of them.
        /// </summary>
        private static int[] _ONCELAST() { return new int[1] { 5 }; }

        /// <summary>
        /// Null becomes an empty string, which decodes as a daily schedule with every field at its
        /// default {0}; field errors are caught inside the decoders and only mark the schedule
        /// inactive.
        /// </summary>
        public Schedule(string encodedSchedule)
        {
            if (String.IsNullOrEmpty(encodedSchedule))
                encodedSchedule = String.Empty;
            _schedule = Decode(encodedSchedule);
        }

        /// <summary>
        /// False when decoding failed or after NextSchedule found no candidate.
        /// </summary>
        public bool Active
        {
            get
            {
                return _schedule.Active;
            }
        }

        /// <summary>
        /// Only meaningful after a failed decode; a successful decode never sets SchedError or
        /// SchedErrorPart.
        /// </summary>
        public string DbgParseError
        {
            get
            {
                return $"'{_schedule.SchedString}': Failed in part {_schedule.SchedErrorPart} - {_schedule.SchedError}";
            }
        }

        /// <summary>
        /// Set by _decodeMode before the fields are read, so it holds even when field decoding
        /// failed.
        /// </summary>
        public Com.JalreNix.Base.ModelData.ScheduleMode Mode
        {
            get
            {
                return _schedule.SchedMode;
            }
        }

        /// <summary>
        /// Returns default(DateTime), i.e. DateTime.MinValue, both for an inactive schedule and
        /// when no candidate exists; that value signals no next run.
        /// </summary>
        public DateTime NextSchedule(DateTime now)
        {
            if (!Active)
                return new DateTime();
            var cands = _GetCandidates(now);
            if (cands.Count == 0)
            {
                // The flag is stored in _schedule, so every later call returns the default at once
                // without searching again.
                _schedule.Active = false;
                Log.DALVIREN.WarnFormat("No schedule candidates found for schedule {0}", _schedule.SchedString);
                return new DateTime();
            }
            // A large count is only logged; the earliest candidate is still returned.
            if (cands.Count > 30)
                Log.DALVIREN.WarnFormat("{0} schedule candidates produced for schedule {1}", cands.Count, _schedule.SchedString);

            // Candidates come from independent searches in no set order, so sorting is what makes
            // FirstOrDefault the earliest.
            cands.Sort();
            return cands.FirstOrDefault();
        }

        private List<DateTime> _GetCandidates(DateTime now)
        {
            var cands = new List<DateTime>();
            // Minutes mode gives at most one candidate, month-day mode one per day and time, and
            // daily mode searches per month.
            if (_schedule.SchedMode == Base.ModelData.ScheduleMode.__MIN)
            {
                var cand = _GetCandidateInMinutes(now);
                if (cand.HasValue)
                    cands.Add(cand.Value);
            }
            else if (_schedule.SchedMode == Base.ModelData.ScheduleMode.__XMON)
            {
                _AddCandidatesInXMonth(cands, now);
            }
            else
            {
                // allYMonths means YMonths holds only the {0} marker, so one pass with month 0
                // covers any month instead of twelve passes.
                if (_schedule.allYMonths)
                    _AddCandidatesInMonth(cands, now, 0);
                else
                    foreach (var ym in _schedule.YMonths)
                        _AddCandidatesInMonth(cands, now, ym);
            }

            return cands;
        }

        private void _AddCandidatesInMonth(List<DateTime> cands, DateTime now, int month)
        {
            var times = Base.ModelData.AtTime.AtTimes(_schedule.AtHours, _schedule.AtMinutes);
            // Once mode searches per time only, letting _GetONCECandidate pick the first or last
            // occurrence; otherwise every week-block, weekday and time triple gets its own search.
            if (_schedule.IsOnceMode)
            {
                foreach (var time in times)
                {
                    var cand = _GetONCECandidate(now, month, now.Year, time);
                    if (cand.HasValue)
                        cands.Add(cand.Value);
                }
            }
            else
            {
                // Example: MWeeks {2}, WDays {1,3} and one time give two searches, for the second
                // Monday and the second Wednesday.
                foreach (var mweek in _schedule.MWeeks)
                    foreach (var wday in _schedule.WDays)
                        foreach (var time in times)
                        {
                            var cand = _GetNextTime(now, month, mweek, wday, time);
                            if (cand.HasValue)
                                cands.Add(cand.Value);
                        }
            }
        }

        /// <summary>
        /// Counts from now, not from a previous run: the first candidate is now plus NMinutes, then
        /// it steps by NMinutes while its hour lies in the skipped window. Example 'M;15;8;22'
        /// skips hours 22 to 5, so at 21:50 the candidate 22:05 is skipped and stepping goes on
        /// until 06:05 next morning.
        /// </summary>
        private DateTime? _GetCandidateInMinutes(DateTime now)
        {
            var exVals = _schedule.NExceptHours;
            Log.DALVIREN.DbgAssertFormat(0 <= exVals && exVals <= 23, "except duration out-of-range: {0}", exVals);

            var cand = now.AddMinutes(_schedule.NMinutes);
            if (exVals == 0)
                return cand;

            // 1500 steps is 25 hours at the smallest step of one minute, more than the widest
            // 23-hour window; null needs a step that keeps landing inside the window, such as 1440
            // minutes, and then NextSchedule deactivates the schedule.
            int MAX_LOOP = 25 * 60;
            for (int iLoop = 0; iLoop < MAX_LOOP; iLoop++)
            {
                if (!_isExcepted(cand, _schedule.NExceptHour, _schedule.NExceptHour + exVals))
                    return cand;
                cand = cand.AddMinutes(_schedule.NMinutes);
            }

            Log.DALVIREN.WarnFormat("Stop on GetNextTime after {0} iterations before {1} with schedule: {2}", MAX_LOOP, cand.ToShortDateString(), _schedule.SchedString);
            return null;

        }

        /// <summary>
        /// The window is [fromHour, toHour) in whole hours and a toHour above 24 wraps past
        /// midnight; from 22 to 30 skips hours 22, 23 and 0 to 5. Equal bounds mean no window.
        /// </summary>
        static private bool _isExcepted(DateTime cand, int fromHour, int toHour)
        {
            if (fromHour == toHour)
                return false;
            if (toHour <= 24)
                return cand.Hour >= fromHour && cand.Hour < toHour;
            return cand.Hour >= fromHour || cand.Hour < (toHour - 24);
        }

        /// <summary>
        /// Every month-day is paired with every time of day, one search each.
        /// </summary>
        private void _AddCandidatesInXMonth(List<DateTime> cands, DateTime now)
        {
            foreach (var day in _schedule.MDays)
                foreach (var time in Base.ModelData.AtTime.AtTimes(_schedule.AtHours, _schedule.AtMinutes))
                {
                    var cand = _GetNextXTime(now, day, time);
                    if (cand.HasValue)
                        cands.Add(cand.Value);
                }
        }

        /// <summary>
        /// Tries this month first with the run time on start's date, and here a candidate equal to
        /// start still counts; otherwise the search moves one month on.
        /// </summary>
        private DateTime? _GetNextXTime(DateTime start, int mday, Base.ModelData.AtTime time)
        {
            Log.DALVIREN.DbgAssertFormat(-30 <= mday && mday <= 31, "day of the month out-of-range: {0}", mday);

            DateTime next = new DateTime(start.Year, start.Month, start.Day, time.AtHour, time.AtMinute, 0);
            var cand = _MakeCandidate(next, mday);
            if (cand.HasValue && cand >= start)
                return cand.Value;
            // AddMonths may clamp the day (January 31 2024 becomes February 29), but
            // _MakeCandidate only reads year, month, hour and minute, so the clamp has no effect.
            next = next.AddMonths(1);
            return _GetNextMDay(next, mday);
        }

        /// <summary>
        /// Positive mday is the day itself; zero or negative counts back from the last day, 0 being
        /// the last and -1 the day before. In February 2023 (28 days): 31 gives null, 0 the 28th,
        /// -1 the 27th, -28 null.
        /// </summary>
        private static DateTime? _MakeCandidate(DateTime next, int mday)
        {
            int year = next.Year;
            int month = next.Month;

            int xday = DateTime.DaysInMonth(year, month);
            if (mday > xday || mday <= -xday)
                return null;

            var newDay = (mday > 0 ? mday : (xday + mday));
            return new DateTime(year, month, newDay, next.Hour, next.Minute, next.Second);
        }

        /// <summary>
        /// Walks month by month from next, its own month included, for at most 12 months and
        /// returns the first month holding mday; e.g. 31 from April gives May 31. A value no month
        /// can hold, such as -31, ends with null.
        /// </summary>
        private static DateTime? _GetNextMDay(DateTime next, int mday)
        {
            const int MAX_NEXTMDAY = 12;
            Log.DALVIREN.DbgAssertFormat(-30 <= mday && mday <= 31, "day of the month out-of-range: {0}", mday);
            for (int i = 0; i < MAX_NEXTMDAY; i++)
            {
                var cand = _MakeCandidate(next, mday);
                if (cand.HasValue)
                    return cand.Value;
                next = next.AddMonths(1);
            }
            return null;

        }

        /// <summary>
        /// Finds the first or last occurrence in the month of each allowed weekday, then keeps the
        /// earliest (first mode) or latest (last mode). If that is before now, it retries the next
        /// month when month is 0, or the same month a year later; retries pass a nonzero month, so
        /// at most two further calls happen.
        /// </summary>
        private DateTime? _GetONCECandidate(DateTime now, int month, int year, Base.ModelData.AtTime time)
        {
            var cands = new List<DateTime>();
            int iMonth = (month == 0 ? now.Month : month);

            // n 1 makes _IsNth accept days 1 to 7, n -1 the last seven days of the month.
            int n = (_schedule.isONCEFirst() ? 1 : -1);
            // The time of day is 00:00, so a date on day 1 at a later run time counts as later than
            // this start. A run at 00:00 on day 1 is checked directly.
            var minDate = new DateTime(year, iMonth, 1);

            // With all weekdays WDays holds only the {0} marker, so the seven weekdays are listed
            // instead; the earliest of their first occurrences is day 1 and the latest of their
            // last occurrences is the month's final day.
            foreach (var day in _schedule.allWDays ? _ALLDAYS() : _schedule.WDays.ToArray())
            {
                var dayOne = new DateTime(year, iMonth, 1, time.AtHour, time.AtMinute, 0);
                // Example: first Monday of March 2024 at 08:00: March 1 is a Friday, so the search
                // steps from there to Monday March 4.
                var cand = _CheckCandidate(dayOne, iMonth, n, day) ? dayOne : _GetNextTime(minDate, iMonth, n, day, time);
                Log.DALVIREN.DbgAssertFormat(cand.HasValue, "Always expect a ONCE candidate for n={0}", n);

                if (cand.HasValue)
                    cands.Add(cand.Value);
            }

            DateTime? retCand = null;
            if (_schedule.isONCEFirst())
                retCand = _GetONCEFirst(cands, now);
            else if (_schedule.isONCELast())
                retCand = _GetONCELast(cands, now);

            if (retCand.HasValue)
                return retCand.Value;

            // Example: once-first, all weekdays, 08:00, now March 10 2024 12:00: March 1 08:00 is
            // past, so the call for April returns April 1 08:00.
            if (month == 0)
            {
                int nextMonth = _GetNextMonth(iMonth);
                // Going from December to January moves the year on by one.
                retCand = _GetONCECandidate(now, nextMonth, nextMonth > iMonth ? year : year + 1, time);
            }
            else if (year == now.Year)
                retCand = _GetONCECandidate(now, month, year + 1, time);

            Log.DALVIREN.DbgAssertFormat(retCand.HasValue, "Always expect a ONCE candidate for {0}", n);
            return retCand;
        }

        /// <summary>
        /// An empty list gives DateTime.MinValue, which is before now and so yields null; a
        /// candidate equal to now is still returned.
        /// </summary>
        private DateTime? _GetONCEFirst(List<DateTime> cands, DateTime now)
        {
            cands.Sort();
            DateTime cand = cands.FirstOrDefault();
            // hour of day non-specified ....
            if (now > cand)
                return null;
            return cand;
        }

        /// <summary>
        /// Same rule as _GetONCEFirst, but keeps the latest candidate.
        /// </summary>
        private DateTime? _GetONCELast(List<DateTime> cands, DateTime now)
        {
            cands.Sort();
            DateTime cand = cands.LastOrDefault();
            // hour of day non-specified ....
            if (now > cand)
                return null;
            return cand;
        }

        /// <summary>
        /// Searches forward for the run time on weekday wday (0 any), week block n (0 any, 1 to 4
        /// the n-th seven-day block, -1 the last seven days) and month (0 any); any result lies
        /// strictly after start.
        /// </summary>
        private DateTime? _GetNextTime(DateTime start, int month, int n, int wday, Base.ModelData.AtTime time)
        {
            var DBG_MAXLOOP = 100;
            const int MAX_MONTHS = 50;

            Log.DALVIREN.DbgAssertFormat(0 <= wday && wday <= 7, "weekday out-of-range: {0}", wday);
            Log.DALVIREN.DbgAssertFormat(-1 <= n && n <= 4, "n'th out-of-range: {0}", n);
            Log.DALVIREN.DbgAssertFormat(0 <= month && month <= 12, "month out-of-range: {0}", month);
            DateTime candidate = new DateTime(start.Year, start.Month, start.Day, time.AtHour, time.AtMinute, 0);
            // Start's own date counts only if its run time is later than start. Example: any
            // weekday, block and month, start 10:00, run 08:00: today's 08:00 fails here and the
            // final branch returns tomorrow at 08:00.
            if (_CheckCandidate(candidate, month, n, wday) && candidate > start)
                return candidate;

            // For a fixed month the search begins no earlier than day 1 of that month in start's
            // year. Example: month 6 with start in August 2024 fails the month check, so the first
            // step jumps to June 1 2025.
            if (month > 0)
            {
                // stoppe im Monat month
                DateTime mStart = new DateTime(start.Year, month, 1, time.AtHour, time.AtMinute, 0);
                if (mStart > candidate)
                    candidate = mStart;
                for (int iLoop = 0; iLoop < MAX_MONTHS; iLoop++)
                {
                    if (candidate > start && _CheckCandidate(candidate, month, n, wday))
                        return candidate;
                    // Taken before the step, so a step from December into January still jumps to
                    // December of the year after the candidate's own year.
                    int nextYear = candidate.Year + 1;
                    candidate = _GetWDayAfter(candidate, wday);
                    if (candidate.Month != month)
                        candidate = new DateTime(nextYear, month, 1, time.AtHour, time.AtMinute, 0);
                }
                Log.DALVIREN.DbgAssertFormat("Stop on GetNextTime after {0} iterations before {1} with schedule: {2}", MAX_MONTHS, candidate.ToShortDateString(), _schedule.SchedString);
            }
            else if (n != 0)
            {
                // Any month with a week block: step weekday by weekday until the date is in the
                // block. Example: n 2, wday 3 from Wednesday May 1 2024 reaches May 8, block 2.
                for (int iLoop = 0; iLoop < DBG_MAXLOOP; iLoop++)
                {
                    candidate = _GetWDayAfter(candidate, wday);
                    if (_CheckCandidate(candidate, month, n, wday))
                        return candidate;
                }
                Log.DALVIREN.DbgAssertFormat("Stop on GetNextTime after {0} iterations on {1} with schedule: {2}", DBG_MAXLOOP, candidate.ToShortDateString(), _schedule.SchedString);
            }
            else
                return _GetWDayAfter(candidate, wday);

            // should never happen it found nothing after x-iterations
            return null;
        }

        /// <summary>
        /// Matches when wday is 0 or equals the Monday-1 to Sunday-7 weekday, and _IsNth accepts
        /// the month and week block.
        /// </summary>
        static private bool _CheckCandidate(DateTime cand, int month, int n, int wday)
        {
            int day = _MyDayOfWeek(cand);
            if (wday != 0 && wday != day)
                return false;
            if (!_IsNth(cand, month, n))
                return false;
            return true;
        }

        /// <summary>
        /// 12 wraps to 1, and values above 12 also give 1.
        /// </summary>
        static int _GetNextMonth(int month)
        {
            if (month >= 12)
                return 1;
            return month + 1;
        }
        static DateTime _GetWDayBefore(DateTime now, int wday)
        {
            Log.DALVIREN.DbgAssertFormat(0 <= wday && wday <= 7, "weekday out-of-range: {0}", wday);
            if (wday == 0)
                return now.AddDays(-1);
            int days = wday - _MyDayOfWeek(now);
            if (days >= 0)
                days -= 7;
            return now.Subtract(TimeSpan.FromDays(-days));
        }
        /// <summary>
        /// Always moves at least one day; the same weekday gives seven days. From Wednesday (3) to
        /// Monday (1): 1 - 3 = -2, plus 7, so five days.
        /// </summary>
        static DateTime _GetWDayAfter(DateTime now, int wday)
        {
            Log.DALVIREN.DbgAssertFormat(0 <= wday && wday <= 7, "weekday out-of-range: {0}", wday);
            if (wday == 0)
                return now.AddDays(1);
            int days = wday - _MyDayOfWeek(now);
            if (days <= 0)
                days += 7;
            return now.AddDays(days);
        }

        /// <summary>
        /// Maps .NET's Sunday = 0 numbering to 1 = Monday through 7 = Sunday, leaving 0 free to
        /// mean any weekday.
        /// </summary>
        static int _MyDayOfWeek(DateTime day)
        {
            int dt = (int)day.DayOfWeek;        // Sonntag==0
            if (dt == 0)
                return 7;                       // hack-hack
            return dt;
        }

        /// <summary>
        /// Month 0 accepts any month.
        /// </summary>
        static private bool _IsNth(DateTime date, int month, int n)
        {
            Log.DALVIREN.DbgAssertFormat(-1 <= n && n <= 4, "n'th out-of-range: {0}", n);
            Log.DALVIREN.DbgAssertFormat(0 <= month && month <= 12, "month out-of-range: {0}", month);
            if (month != 0 && date.Month != month)
                return false;
            return _IsNth(date, n);
        }

        /// <summary>
        /// Positive n counts seven-day blocks from day 1, not calendar weeks, and days 29 to 31
        /// form block 5. n -1 holds when adding seven days leaves the month, i.e. in the last seven
        /// days.
        /// </summary>
        static private bool _IsNth(DateTime date, int n)
        {
            Log.DALVIREN.DbgAssertFormat(-1 <= n && n <= 4, "n'th out-of-range: {0}", n);
            if (n == 0)
                return true;
            if (n > 0)
            {
                int day = date.Day;
                // Example: day 15 gives 1 + 14 / 7 = 3.
                if (1 + (day - 1) / 7 == n)
                    return true;
            }
            // n < 0
            else if (n == -1)
            {
                DateTime date2 = date.AddDays(7);
                if (date.Month != date2.Month)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Field errors become SchedError, SchedErrorPart and Active = false instead of reaching
        /// the caller.
        /// </summary>
        public static Base.ModelData.DecodedSchedule Decode(string schedule)
        {
            var sched = new Base.ModelData.DecodedSchedule();
            sched.SchedString = schedule;

            sched.SchedMode = _decodeMode(schedule);
            if (sched.SchedMode == Base.ModelData.ScheduleMode.__MIN)
                _decodeMinutesMode(schedule, sched);
            else if (sched.SchedMode == Base.ModelData.ScheduleMode.__XMON)
                _decodeXMonthMode(schedule, sched);
            else
                _decodeDailyMode(schedule, sched);

            return sched;
        }

        /// <summary>
        /// Only the first character decides, so a string starting with M or X in either case is
        /// never read as daily.
        /// </summary>
        static Com.JalreNix.Base.ModelData.ScheduleMode _decodeMode(String schedule)
        {
            if (String.IsNullOrEmpty(schedule))
                return Base.ModelData.ScheduleMode.__DAY;

            if (schedule.StartsWith(MODE_M, StringComparison.OrdinalIgnoreCase))
                return Base.ModelData.ScheduleMode.__MIN;

            if (schedule.StartsWith(MODE_X, StringComparison.OrdinalIgnoreCase))
                return Base.ModelData.ScheduleMode.__XMON;

            return Base.ModelData.ScheduleMode.__DAY;
        }

        /// <summary>
        /// Layout 'M;minutes;exceptHours;exceptHour': minutes 1 to 9999 is required; the window
        /// length and start hour, each 0 to 23, are optional. The start hour is read only for a
        /// positive length: 'M;15;8' skips 00:00 to 07:59 and 'M;15' skips nothing.
        /// </summary>
        static bool _decodeMinutesMode(String schedule, Base.ModelData.DecodedSchedule sched)
        {
            // part is set before each field, so the catch block can report which field failed.
            string part = "";
            try
            {
                var slist = schedule.Split(STRG_SEPARATOR);
                part = PART_MINUTES;                    // M
                // A blank minutes field becomes 0 in _decodeNumber and fails the range 1 to 9999.
                if (slist.Length > 1)
                    sched.NMinutes = _decodeNumber(slist[1], 1, 9999, part, schedule);
                else
                    throw new Exception("MINUTES value required");

                part = PART_EXCEPT;
                if (slist.Length > 2)
                    sched.NExceptHours = _decodeNumber(slist[2], 0, 23, part, schedule);
                else
                    sched.NExceptHours = 0;

                if (sched.NExceptHours > 0 && slist.Length > 3)
                    sched.NExceptHour = _decodeNumber(slist[3], 0, 23, part, schedule);
                else
                    sched.NExceptHour = 0;

                sched.Active = true;
            }
            catch (Exception ex)
            {
                sched.SchedError = ILog.GetInnerExceptionsString(ex);
                sched.SchedErrorPart = part;
                Log.DALVIREN.ErrorFormat(ex, "Error decoding '{0}' ('M;MINUTES')", schedule);
                sched.Active = false;
            }
            return sched.Active;
        }

        /// <summary>
        /// Layout 'X;hours;minutes;monthdays': missing hours or minutes default to {0} and the
        /// month-days field must exist. A present but blank month-days field still parses to {0},
        /// which _MakeCandidate reads as the last day.
        /// </summary>
        static bool _decodeXMonthMode(String schedule, Base.ModelData.DecodedSchedule sched)
        {
            string part = "";
            try
            {
                var slist = schedule.Split(STRG_SEPARATOR);
                part = PART_HOURS;                  // X
                if (slist.Length > 1)
                    sched.AtHours = _decodeNumbers(slist[1], 0, 23, part);
                else
                    sched.AtHours = _defaultList();         // default hours: default

                part = PART_MINUTES;
                if (slist.Length > 2)
                    sched.AtMinutes = _decodeNumbers(slist[2], 0, 59, part);
                else
                    sched.AtMinutes = _defaultList();       // default.minutes: default

                part = PART_MDAYS;                          // required
                if (slist.Length > 3)
                    sched.MDays = _decodeMDays(slist[3]);
                else
                    throw new Exception("MDAYS value required");

                sched.Active = true;
            }
            catch (Exception ex)
            {
                sched.SchedError = ILog.GetInnerExceptionsString(ex);
                sched.SchedErrorPart = part;
                Log.DALVIREN.ErrorFormat(ex, "Error decoding '{0}' ('X;hours;minutes;monthdays')", schedule);
                sched.Active = false;
            }
            return sched.Active;
        }
        /// <summary>
        /// Layout 'hours;minutes;weekdays;monthweeks;months'; each missing or blank field falls
        /// back to {0}, which the three calendar lists read as all values.
        /// </summary>
        static bool _decodeDailyMode(String schedule, Base.ModelData.DecodedSchedule sched)
        {
            string part = "";
            try
            {
                var slist = schedule.Split(STRG_SEPARATOR);
                part = PART_HOURS;                  // A
                if (slist.Length > 0)
                    sched.AtHours = _decodeNumbers(slist[0], 0, 23, part);
                else
                    sched.AtHours = _defaultList();         // default

                part = PART_MINUTES;                // AT
                if (slist.Length > 1)
                    sched.AtMinutes = _decodeNumbers(slist[1], 0, 59, part);
                else
                    sched.AtMinutes = _defaultList();       // default

                part = PART_WDAYS;
                bool allWDays;
                if (slist.Length > 2)
                    sched.WDays = _decodeWDays(slist[2], out allWDays);
                else
                    sched.WDays = _decodeWDays("", out allWDays);
                sched.allWDays = allWDays;

                part = PART_MWEEKS;
                bool allMWeeks;
                bool OnceMode;
                if (slist.Length > 3)
                    sched.MWeeks = _decodeMWeeks(slist[3], out allMWeeks, out OnceMode);
                else
                    sched.MWeeks = _decodeMWeeks("", out allMWeeks, out OnceMode);
                sched.allMWeeks = allMWeeks;
                // Once mode is set only by the month-week field.
                sched.IsOnceMode = OnceMode;

                part = PART_YMONTHS;
                // The allWDays variable is reused here to receive the months flag.
                if (slist.Length > 4)
                    sched.YMonths = _decodeYMonths(slist[4], out allWDays);
                else
                    sched.YMonths = _decodeYMonths("", out allWDays);
                sched.allYMonths = allWDays;

                sched.Active = true;
            }
            catch (Exception ex)
            {
                sched.SchedError = ILog.GetInnerExceptionsString(ex);
                sched.SchedErrorPart = part;
                Log.DALVIREN.ErrorFormat(ex, "Error decoding '{0}' ('hour;minute;weekdays;monthweeks;months')", schedule);
                sched.Active = false;
            }
            return sched.Active;
        }

        /// <summary>
        /// Blank text means 0, still range-checked, so a blank field fails wherever 0 is outside
        /// [minval, maxval].
        /// </summary>
        private static int _decodeNumber(String p, int minval, int maxval, String part, String dbgContext)
        {
            if (String.IsNullOrWhiteSpace(p))
            {
                _checkRange(0, minval, maxval, part);
                return 0;           // default
            }

            var val = Com.JalreNix.Util.Util.StrHelper.StringToLong(p, -1, String.Format("Decoding schedule number from part {0} from '{1}'", part, dbgContext));
            var xval = (int)val;
            // The bounds are minval and maxval. StringToLong's fallback of -1 for unparsable
            // text then fails this check.
            _checkRange(xval, minval, maxval, part);
            return xval;
        }

        /// <summary>
        /// Sorting is off, so hours and minutes keep their given order; blank gives {0}.
        /// </summary>
        private static IEnumerable<int> _decodeNumbers(String p, int minval, int maxval, String part)
        {
            if (String.IsNullOrWhiteSpace(p))
                return _defaultList();

            return _parseListString(p, minval, maxval, part, false);
        }

        /// <summary>
        /// 0, or all twelve months listed, collapses to {0} with the flag true; any other list,
        /// e.g. '3,6,9,12', is returned sorted.
        /// </summary>
        static private int[] _decodeYMonths(String p, out bool allYMonths)
        {
            const int MAXVAL = 12;
            int[] list = _parseListString(p, 0, MAXVAL, PART_YMONTHS, true);
            var allMonths = list.Contains(0);
            if (!allMonths && list.Contains(1) && list.Contains(2) && list.Contains(3) && list.Contains(4)
                && list.Contains(5) && list.Contains(6) && list.Contains(7) && list.Contains(8) && list.Contains(9)
                && list.Contains(10) && list.Contains(11) && list.Contains(12))
                allMonths = true;

            allYMonths = allMonths;
            if (!allYMonths)
                return list;

            return _ALL();
        }

        /// <summary>
        /// The list is sorted, so a first value of 5 or more means every value is 5 or 6, the once
        /// markers; any smaller value mixed in keeps normal mode.
        /// </summary>
        static private bool _check4Once(int[] list)
        {
            if (!(list.Length == 0) && list[0] >= 5)
                return true;
            return false;
        }
        /// <summary>
        /// Values -1 to 4 pick week blocks, 0 all, 5 and 6 once mode. In once mode a 5 present
        /// gives {5} (last), otherwise {6} (first); '5,6' gives {5}.
        /// </summary>
        static private int[] _decodeMWeeks(String p, out bool allMWeeks, out bool OnceMode)
        {
            int[] list = _parseListString(p, -1, 6, PART_MWEEKS, true);
            var all = list.Contains(0);

            OnceMode = (!all) && _check4Once(list);
            if (all)
                all = true;
            else if (OnceMode)
            {
                if (list.Contains(5))
                    list = _ONCELAST();
                else
                    list = _ONCEFIRST();
            }
            else if (list.Contains(-1) && list.Contains(1) && list.Contains(2) && list.Contains(3) && list.Contains(4))
                all = true;

            // '-1,1,2,3,4' also counts as all, since blocks 1 to 4 span days 1 to 28 and -1 covers
            // the last seven days.
            allMWeeks = all;
            if (!all)
                return list;

            return _ALL();
        }

        /// <summary>
        /// 0 or all of 1 to 7 collapses to {0}; '1,2,3,4,5' (Monday to Friday) stays as listed.
        /// </summary>
        static private int[] _decodeWDays(String p, out bool allWDays)
        {
            const int MAXVAL = 7;
            int[] list = _parseListString(p, 0, MAXVAL, PART_WDAYS, true);
            var allDays = list.Contains(0);
            if (!allDays && list.Contains(1) && list.Contains(2) && list.Contains(3) && list.Contains(4)
                && list.Contains(5) && list.Contains(6) && list.Contains(7))
                allDays = true;

            allWDays = allDays;
            if (!allWDays)
                return list;

            return _ALL();
        }

        /// <summary>
        /// Range -31 to 31, sorted; _MakeCandidate gives zero and negative days their meaning.
        /// </summary>
        static private IEnumerable<int> _decodeMDays(String p)
        {
            return _parseListString(p, -31, 31, PART_MDAYS, true);
        }
        /// <summary>
        /// Blank text gives {0} without a range check; otherwise values are parsed, sorted if
        /// asked, and any value outside [minval, maxval] throws with context and the value.
        /// </summary>
        private static int[] _parseListString(string p, int minval, int maxval, string context, bool sort = true)
        {
            if (String.IsNullOrWhiteSpace(p))
                return _defaultList();

            var data = _ToArray(p, context).ToArray();
            if (sort)
                data = data.OrderBy(v => v).ToArray();

            _checkRange(data, minval, maxval, context);
            return data;
        }

        /// <summary>
        /// Each piece must convert with Convert.ToInt32; an empty piece as in '1,,2' or an overflow
        /// throws, rewrapped with the context and the piece's text.
        /// </summary>
        private static IEnumerable<int> _ToArray(String list, String context)
        {
            var ret = new List<int>();
            if (String.IsNullOrWhiteSpace(list))
                return ret;

            String[] vlist = list.Split(LIST_SEPARATOR);
            foreach (String s in vlist)
            {
                try
                {
                    var val = Convert.ToInt32(s);
                    ret.Add(val);
                }
                catch (Exception ex)
                {
                    throw new Exception(String.Format("{0}: Value '{1}' is not an int", context, s), ex);
                }
            }
            return ret;
        }
        /// <summary>
        /// Exceptions from here end in the decoders' catch blocks and leave the schedule inactive.
        /// </summary>
        private static void _checkRange(int val, int minval, int maxval, String context)
        {
            if (val < minval || val > maxval)
                throw new Exception(String.Format("{0}: Value '{1}' is out of range [{2}..{3}]", context, val, minval, maxval));
        }

        private static void _checkRange(int[] list, int minval, int maxval, String context)
        {
            foreach (int v in list)
                _checkRange(v, minval, maxval, context);
        }

        /// <summary>
        /// Weekday codes 1 (Monday) to 7 (Sunday), used by once mode when every weekday is allowed.
        /// </summary>
        private static int[] _ALLDAYS() { return new int[7] { 1, 2, 3, 4, 5, 6, 7 }; }
    }
}
