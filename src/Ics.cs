using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace ZenreNo.Agent;

/// <summary>Minimal RFC5545 reader for calendar-notify.
/// Parses VEVENTs (including recurring ones) into [start, end) ranges in Unix milliseconds (UTC).</summary>
public static class Ics
{
    /// <summary>Expand the calendar text into every instance that overlaps [fromUtc, toUtc).</summary>
    public static IEnumerable<CalendarEvent> Parse(string text, DateTime fromUtc, DateTime toUtc)
        => Parse(text, fromUtc, toUtc, TimeZoneInfo.Local);

    /// <summary>Testable overload: unqualified DATE-TIMEs (Outlook emits these on plenty of
    /// recurring series) are read in the caller-supplied local zone.</summary>
    internal static IEnumerable<CalendarEvent> Parse(string text, DateTime fromUtc, DateTime toUtc, TimeZoneInfo local)
    {
        // pass 1: raw VEVENT property lines (children of VALARMs and other nested components dropped)
        var raws = new List<List<Prop>>();
        List<Prop>? cur = null;
        var nested = 0;
        foreach (var line in Unfold(text))
        {
            // A new BEGIN:VEVENT discards any event that was never closed.
            if (line.Equals("BEGIN:VEVENT", StringComparison.OrdinalIgnoreCase)) { cur = []; nested = 0; }
            else if (line.Equals("END:VEVENT", StringComparison.OrdinalIgnoreCase)) { if (cur != null) raws.Add(cur); cur = null; }
            else if (cur != null)
            {
                // Properties of nested components such as VALARM are skipped until their END. An
                // END:VEVENT still closes the event, whatever the nesting depth.
                if (line.StartsWith("BEGIN:", StringComparison.OrdinalIgnoreCase)) nested++;
                else if (line.StartsWith("END:", StringComparison.OrdinalIgnoreCase)) nested = Math.Max(0, nested - 1);
                else if (nested <= 0) { var p = ParseLine(line); if (p != null) cur.Add(p); }
            }
        }

        // pass 2: gather modified-instance overrides (RECURRENCE-ID) so we can drop the
        // corresponding HOLE from the master's expansion — otherwise both the original
        // instance and its modified version emit, producing a duplicate ping at a stale time.
        var overrides = new HashSet<(string uid, long startUtcTicks)>();
        foreach (var r in raws)
        {
            var rid = r.FirstOrDefault(p => p.Name == "RECURRENCE-ID");
            var uid = r.FirstOrDefault(p => p.Name == "UID")?.Value;
            if (rid == null || uid == null) continue;
            // The RECURRENCE-ID is converted the same way as the expanded instances, so the two
            // match by exact UTC ticks.
            var rstart = ToUtc(rid, out _, local);
            if (rstart.HasValue) overrides.Add((uid, rstart.Value.Ticks));
        }

        var list = new List<CalendarEvent>();
        foreach (var r in raws)
        {
            // A cancelled override was already added to the overrides in pass 2, so skipping it
            // here also removes the master's instance at that time.
            if (r.FirstOrDefault(p => p.Name == "STATUS")?.Value.Equals("CANCELLED", StringComparison.OrdinalIgnoreCase) == true) continue;
            var ds = r.FirstOrDefault(p => p.Name == "DTSTART");
            if (ds == null || ToUtc(ds, out var allDay, local) is not {} start) continue;

            var de = r.FirstOrDefault(p => p.Name == "DTEND");
            DateTime end;
            // The DURATION bounds check keeps start + dur within DateTime's range. Without DTEND
            // or a valid DURATION, an all-day event lasts one day (864,000,000,000 ticks) and a
            // timed event lasts zero.
            if (de != null && ToUtc(de, out _, local) is {} ute) end = ute;
            else if (r.FirstOrDefault(p => p.Name == "DURATION") is {} du && TryDuration(du.Value, out var dur)
                     && dur.Ticks >= -start.Ticks && dur.Ticks <= DateTime.MaxValue.Ticks - start.Ticks) end = start + dur;
            else end = allDay ? start.AddTicks(Math.Min(864_000_000_000L, DateTime.MaxValue.Ticks - start.Ticks)) : start;
            var eventLength = end - start; // the event's own length, carried onto every instance

            var title = Unescape(r.FirstOrDefault(p => p.Name == "SUMMARY")?.Value ?? "(no title)");
            var loc = r.FirstOrDefault(p => p.Name == "LOCATION")?.Value is {Length: >0} l ? Unescape(l) : null;
            var uid = r.FirstOrDefault(p => p.Name == "UID")?.Value ?? "";
            var rrule = r.FirstOrDefault(p => p.Name == "RRULE")?.Value;
            // An override that carries its own RRULE is not expanded. Only its own start is
            // emitted.
            var isOverride = r.Any(p => p.Name == "RECURRENCE-ID");

            IEnumerable<DateTime> occurrences = [start];
            if (rrule != null && !isOverride)
            {
                var exdates = new HashSet<long>();
                foreach (var e in r.Where(p => p.Name == "EXDATE"))
                    foreach (var v in e.Value.Split(','))
                    {
                        // Every comma-separated value is parsed with the parameters of its own
                        // line, so a TZID applies to all of them.
                        var ex = ToUtc(new Prop("EXDATE", e.Params, v), out _, local);
                        if (ex.HasValue) exdates.Add(ex.Value.Ticks);
                    }
                // Recurrence expansion walks pre-period starts to find boundary crossers
                // (events whose start predates the rolling window but whose duration
                // overlaps it). Clamp the back-walk to one event duration before the
                // requested start — an instance starting earlier than that has already
                // ended, so it cannot overlap the window.
                var expandFrom = fromUtc.AddTicks(-Math.Min(fromUtc.Ticks, Math.Max(0L, eventLength.Ticks)));
                // a UTC start expands without a zone; otherwise in its TZID, else the local zone
                var zone = ds.Value.Trim().EndsWith('Z') ? null
                    : (ds.Params.TryGetValue("TZID", out var tz) ? FindZone(tz) : null) ?? local;
                occurrences = Expand(start, rrule, zone, allDay, expandFrom, toUtc, local)
                    .Where(s => !exdates.Contains(s.Ticks) && !overrides.Contains((uid, s.Ticks)));
            }

            // If an arithmetic overflow happens, only the rest of this event's instances are
            // dropped. Instances already added stay in the list, and the other events are still
            // processed.
            try
            {
                foreach (var s in occurrences)
                {
                    var e = s + eventLength;
                    // An instance is kept when it ends after the window start. A zero-length
                    // instance starting exactly at fromUtc is kept as well, even though its end
                    // equals fromUtc.
                    if (e <= fromUtc && !(eventLength == TimeSpan.Zero && s >= fromUtc)) continue;
                    // This break depends on occurrences arriving in ascending order.
                    if (s >= toUtc) break;
                    list.Add(new CalendarEvent(title, Ms(s), Ms(e), allDay, loc, "", ""));
                }
            }
            catch (ArgumentOutOfRangeException) { /* expansion ran past the representable range */ }
        }
        return list;
    }

    /// <summary>
    /// The Kind is forced to UTC so that an Unspecified value is not shifted as local time.
    /// </summary>
    private static long Ms(DateTime utc) => new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)).ToUnixTimeMilliseconds();

    private static IEnumerable<DateTime> WeekDays(DateTime first, int weeks, List<(int n, DayOfWeek d)> byDay, DayOfWeek wkst = DayOfWeek.Monday)
    {
        // This steps back to the start of the week. For example, with first on a Wednesday and
        // WKST=MO, (3-1+7)%7 = 2 days back, then weeks*7 days forward.
        var weekStart = first.AddDays(-(((int)first.DayOfWeek - (int)wkst + 7) % 7)).Date.AddDays(weeks * 7);
        if (byDay.Count == 0) { yield return first.AddDays(weeks * 7); yield break; }
        // Weekdays earlier in the first week than `first` are still produced here; Expand drops
        // them.
        foreach (var (_, d) in byDay) yield return weekStart.AddDays(((int)d - (int)wkst + 7) % 7) + first.TimeOfDay;
    }

    private static IEnumerable<DateTime> YearDays(DateTime first, int years, List<(int n, DayOfWeek d)> byDay, List<int> byMonthDay)
    {
        var start = new DateTime(first.Year + years, 1, 1) + first.TimeOfDay;
        var days = DateTime.IsLeapYear(start.Year) ? 366 : 365;
        for (var offset = 0; offset < days; offset++)
        {
            var date = start.AddDays(offset);
            if (byMonthDay.Count > 0 && !MatchesMonthDay(date, byMonthDay)) continue;
            // This is the weekday's ordinal counted from the year start: offsets 0 to 6 give 1.
            var weekdayFromStart = offset / 7 + 1;
            // This is the ordinal counted from the year end. In a 365-day year, offset 364 gives
            // -1.
            var weekdayFromEnd = -((days - 1 - offset) / 7 + 1);
            if (byDay.Count == 0 || byDay.Any(day => day.d == date.DayOfWeek &&
                    (day.n == 0 || day.n == weekdayFromStart || day.n == weekdayFromEnd)))
                yield return date;
        }
    }

    /// <summary>
    /// A negative month day counts from the end. On March 31, 31-31-1 = -1, so -1 means the last
    /// day.
    /// </summary>
    private static bool MatchesMonthDay(DateTime date, List<int> days)
        => days.Contains(date.Day) || days.Contains(date.Day - DateTime.DaysInMonth(date.Year, date.Month) - 1);

    /// <summary>Parses RRULE BYDAY tokens such as FR, 1SU, -1MO. A missing week number
    /// means “every matching weekday”.</summary>
    private static (int n, DayOfWeek d)? ParseDay(string s)
    {
        s = s.Trim();
        if (s.Length < 2) return null;
        var code = s[^2..].ToUpperInvariant();
        // No prefix, or a non-numeric prefix, gives 0, which means every matching weekday.
        var n = s.Length > 2 && int.TryParse(s[..^2], out var x) ? x : 0;
        DayOfWeek? d = code switch
        {
            "MO" => DayOfWeek.Monday,
            "TU" => DayOfWeek.Tuesday,
            "WE" => DayOfWeek.Wednesday,
            "TH" => DayOfWeek.Thursday,
            "FR" => DayOfWeek.Friday,
            "SA" => DayOfWeek.Saturday,
            "SU" => DayOfWeek.Sunday,
            _ => null,
        };
        return d is { } day ? (n, day) : null;
    }

    /// <summary>Convert one date-time / date property value to UTC instant.</summary>
    private static DateTime? ToUtc(Prop p, out bool allDay, TimeZoneInfo? local = null)
    {
        var v = p.Value.Trim();
        // A value of exactly 8 characters, or VALUE=DATE, is treated as an all-day date.
        allDay = v.Length == 8 || p.Params.GetValueOrDefault("VALUE") == "DATE";
        if (allDay)
        {
            // all-day events are calendar DAYS, not instants: keep the date as-is in
            // UTC-kind, never zone-adjust
            return DateTime.TryParseExact(v[..Math.Min(8, v.Length)], "yyyyMMdd", CultureInfo.InvariantCulture,
                                          DateTimeStyles.None, out var d) ? DateTime.SpecifyKind(d, DateTimeKind.Utc) : null;
        }
        var trailingZ = v.EndsWith('Z');
        if (!DateTime.TryParseExact(v.TrimEnd('Z'), "yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
            return null;
        if (trailingZ) return DateTime.SpecifyKind(dt, DateTimeKind.Utc);
        var tz = p.Params.TryGetValue("TZID", out var id) ? FindZone(id) : null;
        return SafeToUtc(dt, tz ?? local ?? TimeZoneInfo.Local);
    }

    /// <summary>Convert a wall-clock time to UTC WITHOUT ever throwing. The BCL zone
    /// methods throw ArgumentOutOfRangeException for times inside a spring-forward gap
    /// (any recurring 2:30-style event straddling a US DST transition). Gap times shift an
    /// hour forward; ambiguous (fall-back) times take the LATER instant.</summary>
    private static DateTime SafeToUtc(DateTime local, TimeZoneInfo zone)
    {
        local = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
        // 02:30 on a spring-forward day becomes 03:30.
        if (zone.IsInvalidTime(local)) local = local.AddHours(1); // spring-forward gap
        // When the time is ambiguous, the larger UTC offset is used. For example, with offsets
        // -04:00 and -05:00, 01:30 maps to 05:30 UTC.
        return zone.IsAmbiguousTime(local)
            ? new DateTimeOffset(local, zone.GetAmbiguousTimeOffsets(local).Max()).UtcDateTime
            : TimeZoneInfo.ConvertTimeToUtc(local, zone);
    }

    /// <summary>Zone id → TimeZoneInfo; cached, misses included.</summary>
    private static readonly Dictionary<string, TimeZoneInfo?> Zones = [];

    private static TimeZoneInfo? FindZone(string id)
    {
        id = id.Trim('"');
        // The cache is static and shared across calls, so access is serialised.
        lock (Zones)
        {
            if (Zones.TryGetValue(id, out var cached)) return cached;
            var z = WindowsZones.Find(id, null)
                ?? WindowsZones.Find(string.Join('/', id.Split('/').TakeLast(2)), null); // fall back to the last two path segments
            // Misses are cached as null so an unknown zone is looked up only once.
            return Zones[id] = z;
        }
    }

    /// <summary>RFC5545 duration → TimeSpan, e.g. "PT30M", "P1DT2H" or "-PT15M".</summary>
    private static bool TryDuration(string v, out TimeSpan d)
    {
        d = TimeSpan.Zero;
        var m = Regex.Match(v, @"^([+-])?P(?:([0-9]+)W)?(?:([0-9]+)D)?(?:T(?:([0-9]+)H)?(?:([0-9]+)M)?(?:([0-9]+)S)?)?$");
        int G(int i) => m.Groups[i].Success ? int.Parse(m.Groups[i].Value) : 0;
        if (!m.Success) return false;
        try
        {
            // checked turns weeks*7+days overflow into an OverflowException, and the TimeSpan
            // constructor throws when the total is out of range.
            d = new TimeSpan(checked(G(2) * 7 + G(3)), G(4), G(5), G(6));
            if (m.Groups[1].Value == "-") d = -d;
            return true;
        }
        catch (Exception e) when (e is OverflowException or ArgumentOutOfRangeException)
        {
            // e.g. "P113203009D": beyond the range of TimeSpan, report no duration
            return false;
        }
    }

    /// <summary>Join RFC5545 folded lines: a line starting with a space or tab continues the previous one.</summary>
    private static IEnumerable<string> Unfold(string text)
    {
        var sb = new StringBuilder();
        foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            // Exactly one leading space or tab is removed from a continuation line.
            if (raw.Length > 0 && (raw[0] == ' ' || raw[0] == '\t'))  // continuation
            { sb.Append(raw, 1, raw.Length - 1); continue; }
            if (sb.Length > 0) yield return sb.ToString();
            sb.Clear().Append(raw);
        }
        if (sb.Length > 0) yield return sb.ToString();
    }

    private sealed class Prop
    {
        public string Name; public Dictionary<string, string> Params; public string Value;
        public Prop(string name, Dictionary<string, string> pars, string value)
        { Name = name; Params = pars; Value = value; }
    }

    private static Prop? ParseLine(string line)
    {
        // name;PARAM=VAL:value  — find the colon that isn't inside quotes
        var inQ = false; var colon = -1;
        for (var i = 0; i < line.Length; i++)
        {
            // Quoted parameter values may contain colons, so quotes toggle whether a colon can end
            // the name part.
            if (line[i] == '"') inQ = !inQ;
            else if (line[i] == ':' && !inQ) { colon = i; break; }
        }
        // A line with no colon, or with an empty name, is dropped.
        if (colon <= 0) return null;
        var head = line[..colon].Split(';');
        var pars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in head.Skip(1))
        {
            var kv = p.Split('=', 2);
            // Quotes around values are removed, and a repeated parameter keeps its last value.
            if (kv.Length == 2) pars[kv[0].ToUpperInvariant()] = kv[1].Trim('"');
        }
        return new Prop(head[0].ToUpperInvariant(), pars, line[(colon + 1)..]);
    }

    private static string Unescape(string s)
    {
        var sb = new StringBuilder(s.Length);
        for (var i = 0; i < s.Length; i++)
        {
            // A trailing lone backslash is kept as a literal character.
            if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
            var c = s[++i]; // RFC5545 TEXT escapes: \N/\n newline, \, \; \\ the literal
            switch (c)
            {
                case 'N' or 'n': sb.Append(' '); break; // a message line must stay single
                case ',' or ';' or '\\': sb.Append(c); break;
                // An unrecognised escape keeps its backslash.
                default: sb.Append('\\').Append(c); break;
            }
        }
        return sb.ToString().Trim();
    }

    /// <summary>Expand RRULE occurrences lazily. FREQ + INTERVAL + BYDAY + BYMONTH +
    /// BYMONTHDAY + BYSETPOS + UNTIL/COUNT; callers stop enumeration at the query
    /// window so finite rules never build their entire counterfactual history.</summary>
    private static IEnumerable<DateTime> Expand(DateTime firstUtc, string rrule, TimeZoneInfo? zone, bool allDay, DateTime fromUtc, DateTime toUtc, TimeZoneInfo localZone)
    {
        // A rule that repeats a key is malformed: only its first instance is kept.
        var p = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in rrule.Split(';'))
        {
            var kv = part.Split('=', 2);
            if (kv.Length == 2 && !p.TryAdd(kv[0], kv[1])) { yield return firstUtc; yield break; }
        }
        var freq = p.GetValueOrDefault("FREQ", "").ToUpperInvariant();
        // A missing, unparsable or non-positive INTERVAL becomes 1.
        var interval = int.TryParse(p.GetValueOrDefault("INTERVAL"), out var iv) && iv > 0 ? iv : 1;
        // A missing or unparsable COUNT means no limit.
        var count = int.TryParse(p.GetValueOrDefault("COUNT"), out var ct) ? ct : int.MaxValue;
        // A floating UNTIL is read in the local zone, and a date-only UNTIL becomes midnight UTC.
        DateTime? until = p.TryGetValue("UNTIL", out var u) && ToUtc(new Prop("UNTIL", [], u), out _, localZone) is {} ut ? ut : null;
        var byDay = p.TryGetValue("BYDAY", out var bd)
            ? bd.Split(',').Select(ParseDay).Where(x => x.HasValue).Select(x => x!.Value).ToList() : [];
        var byMonthDay = p.TryGetValue("BYMONTHDAY", out var bmd)
            ? bmd.Split(',').Select(x => int.TryParse(x, out var n) ? n : 0).Where(n => n != 0).ToList() : [];
        var byMonth = p.TryGetValue("BYMONTH", out var bm)
            ? bm.Split(',').Select(x => int.TryParse(x, out var n) ? n : 0).Where(n => n is >= 1 and <= 12).Distinct().ToList() : [];
        // A WKST with a numeric prefix, or an invalid WKST, falls back to Monday (1).
        var wkst = p.TryGetValue("WKST", out var wk) && ParseDay(wk) is {n: 0} wd ? (int)wd.d : 1;
        var bySetPos = p.TryGetValue("BYSETPOS", out var bsp)
            ? bsp.Split(',').Select(x => int.TryParse(x, out var n) ? n : 0).Where(n => n != 0).ToList() : [];

        // YEARLY rules pick BYDAY/BYMONTHDAY days across the whole year unless BYWEEKNO or BYYEARDAY is given
        var yearDaySelection = (byDay.Count > 0 || byMonthDay.Count > 0) &&
            !p.ContainsKey("BYWEEKNO") && !p.ContainsKey("BYYEARDAY");

        // Expansion runs on the zone's wall clock so that each instance keeps its local time
        // across DST changes. UTC and all-day starts are expanded as they are.
        var local = allDay || zone == null ? firstUtc : TimeZoneInfo.ConvertTimeFromUtc(firstUtc, zone);
        var startIndex = 0;
        // Periods are skipped only for rules with no usable COUNT, because COUNT has to be counted
        // from the first instance.
        if (count == int.MaxValue && fromUtc > firstUtc)
        {
            var days = (fromUtc - firstUtc).TotalDays;
            var per = freq switch { "DAILY" => 1d, "WEEKLY" => 7d, "MONTHLY" => 31d, "YEARLY" => 366d, _ => double.MaxValue };
            // Each period is assumed to be as long as possible (31 days per month, 366 per year),
            // so the skip never overshoots, and 2 more periods are kept as margin. For example,
            // DAILY with INTERVAL=1 and a window 100.5 days after the first instance gives
            // startIndex 98.
            startIndex = Math.Max(0, (int)(days / (per * interval)) - 2);
        }
        var maxDateTimeDays = (DateTime.MaxValue.Date - local.Date).Days;

        // Caps keep the date arithmetic inside DateTime's range for rules that run far ahead.
        var maxMonths = (9999 - local.Year) * 12 + 12 - local.Month;
        var maxYears = Math.Min(9999, toUtc.Year + 1) - local.Year;

        var emitted = 0;
        for (var n = startIndex; n < startIndex + 3000 && emitted < count; n++)
        {
            // FREQ periods from the first instance: days, weeks, months or years
            var step = (long)n * interval;
            IEnumerable<DateTime> occ = freq switch
            {
                "DAILY" when step <= maxDateTimeDays && local.AddDays(step) is var day
                    && (byDay.Count == 0 || byDay.Any(b => b.d == day.DayOfWeek)) => [day],
                "DAILY" => [],
                "WEEKLY" => step > maxDateTimeDays / 7 ? [] : WeekDays(local, (int)step, byDay, (DayOfWeek)wkst),
                "MONTHLY" => step > maxMonths ? [] : MonthDays(local, (int)step, byDay, byMonthDay),
                "YEARLY" when byMonth.Count > 0 => byMonth.SelectMany(month =>
                    step * 12 + month - local.Month is var months && months <= maxMonths
                        ? MonthDays(local, (int)months, byDay, byMonthDay) : []),
                "YEARLY" when yearDaySelection => step > maxYears ? [] : YearDays(local, (int)step, byDay, byMonthDay),
                "YEARLY" when step <= 9999 - local.Year && local.AddYears((int)step) is var y && y.Day == local.Day => [y],
                "YEARLY" => [], // Feb 29 without a leap year
                _ => n == 0 ? [local] : [],
            };
            if (byMonth.Count > 0 && freq is "DAILY" or "WEEKLY" or "MONTHLY")
                occ = occ.Where(date => byMonth.Contains(date.Month));
            if (byMonthDay.Count > 0 && freq is "DAILY")
                occ = occ.Where(date => MatchesMonthDay(date, byMonthDay));
            // Dates are sorted and de-duplicated so that BYSETPOS positions follow date order and
            // a repeated BYDAY entry does not emit twice.
            var slot = occ.Distinct().Order().ToList();
            if (bySetPos.Count > 0)
            {
                var all = slot;
                // A negative position counts from the end. For example, -1 over 4 dates selects
                // index 3, and positions out of range are dropped.
                slot = bySetPos.Select(p => p > 0 ? p - 1 : all.Count + p)
                    .Where(i => i >= 0 && i < all.Count).Distinct().Order().Select(i => all[i]).ToList();
            }
            var any = false;
            foreach (var o in slot)
            {
                // The flag is set before the check against the first instance, so a period whose
                // dates all come earlier still counts as non-empty.
                any = true;
                if (o < local) continue;
                // Each wall-clock date is converted back separately, so times in a DST gap are
                // shifted rather than throwing.
                var instance = allDay || zone == null ? o : SafeToUtc(o, zone);
                if (until != null && instance > until.Value) yield break;
                if (instance >= toUtc) yield break;
                // COUNT counts instances on or after the first instance, including those before
                // the window. A COUNT of 0 or less stops the loop before any instance, so the
                // master emits nothing.
                if (++emitted > count) yield break;
                yield return instance;
            }
            // An unknown FREQ produces only the first instance, at n == 0. The first empty period
            // after that ends the expansion.
            if (!any && freq is not ("DAILY" or "WEEKLY" or "MONTHLY" or "YEARLY")) yield break;
        }
    }

    /// <summary>Dates in the month `months` after `first`'s month, matching BYDAY (with optional week
    /// prefix: 1FR, 2SU, -1MO) and BYMONTHDAY (1-31, negative from month end), at `first`'s time of day.</summary>
    private static IEnumerable<DateTime> MonthDays(DateTime first, int months, List<(int n, DayOfWeek d)> byDay, List<int> byMonthDay)
    {
        // the Nth month past `first` month
        var m = new DateTime(first.Year, first.Month, 1).AddMonths(months);
        var days = DateTime.DaysInMonth(m.Year, m.Month);
        // DayOf(-1) is the last day of the month.
        int DayOf(int md) => md > 0 ? md : days + md + 1;
        if (byDay.Count > 0)
            foreach (var (n, d) in byDay) // `n` = BYDAY's numeric week offset, not a day count
            {
                var hits = Enumerable.Range(1, days).Select(i => m.AddDays(i - 1)).Where(x => x.DayOfWeek == d).ToList();
                // An ordinal outside the month yields nothing. For example, 5FR in a month with
                // four Fridays.
                List<DateTime> picked = n switch
                {
                    > 0 => n <= hits.Count ? [hits[n - 1]] : [],
                    < 0 => n >= -hits.Count ? [hits[hits.Count + n]] : [],
                    _ => hits,
                };
                foreach (var x in picked)
                    if (byMonthDay.Count == 0 || byMonthDay.Any(md => DayOf(md) == x.Day))
                        yield return x + first.TimeOfDay;
            }
        else
            foreach (var md in byMonthDay.Count == 0 ? [first.Day] : byMonthDay)
            {
                // Day 31 in a 30-day month is skipped, with no roll-over into the next month.
                var day = DayOf(md);
                if (day >= 1 && day <= days) yield return m.AddDays(day - 1) + first.TimeOfDay;
            }
    }
}
