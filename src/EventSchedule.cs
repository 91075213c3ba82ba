using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

// One start of a scheduled event.
public sealed class EventOccurrence
{
    public ServerEvent Event;
    public DateTime StartUtc, EndUtc, StartLocal;   // StartLocal is in the player's zone
    public bool Open(DateTime utcNow) { return StartUtc <= utcNow && utcNow < EndUtc; }
}

// The result of loading the schedule: Feed is null when nothing could be loaded.
public sealed class EventLoad
{
    public EventFeed Feed;
    public string Status;
    public bool Cached;
    public bool Live { get { return Feed != null && !Cached; } }
}

public static class EventSchedule
{
    static TimeZoneInfo server;
    // The realm runs on Pacific time: Windows knows the zone by its Windows id, other systems by
    // the IANA id.
    static TimeZoneInfo Server()
    {
        if (server == null)
            try { server = TimeZoneInfo.FindSystemTimeZoneById("Pacific Standard Time"); }
            catch (TimeZoneNotFoundException) { server = TimeZoneInfo.FindSystemTimeZoneById("America/Los_Angeles"); }
        return server;
    }

    // A fresh schedule from fetch is written to cachePath and returned live. When fetch throws or
    // gives no schedule, the cached one is returned; with neither, Feed is null and Status says so.
    public static EventLoad Load(Func<string> fetch, string cachePath)
    {
        try
        {
            string raw = fetch();
            var feed = EventFeed.Parse(raw);
            try { Directory.CreateDirectory(Path.GetDirectoryName(cachePath)); File.WriteAllText(cachePath, raw); } catch { }
            return new EventLoad { Feed = feed, Status = feed.events.Length + " scheduled" };
        }
        catch
        {
            try
            {
                var feed = EventFeed.Parse(File.ReadAllText(cachePath));
                return new EventLoad { Feed = feed, Cached = true, Status = feed.events.Length + " scheduled (cached)" };
            }
            catch { return new EventLoad { Status = "Can't reach the event schedule — check your connection." }; }
        }
    }

    // Every start that is open now or begins within the next days, soonest first, at most max,
    // with StartLocal in the player's zone. Server times that do not exist (the spring-forward
    // hour) are skipped.
    public static List<EventOccurrence> Upcoming(EventFeed feed, DateTime utcNow, TimeZoneInfo zone, int days, int max)
    {
        var pst = Server();
        var list = new List<EventOccurrence>();
        DateTime today = DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(utcNow, pst).Date, DateTimeKind.Unspecified), until = utcNow.AddDays(days);
        for (DateTime day = today.AddDays(-1); day <= today.AddDays(days); day = day.AddDays(1))
            foreach (var e in feed.events)
                if (e.On(day.DayOfWeek))
                    foreach (var t in e.times)
                    {
                        DateTime start;
                        try { start = TimeZoneInfo.ConvertTimeToUtc(day + ServerEvent.Time(t), pst); } catch (ArgumentException) { continue; }
                        DateTime end = start.AddMinutes(e.minutes);
                        if (end > utcNow && start < until)
                            list.Add(new EventOccurrence { Event = e, StartUtc = start, EndUtc = end, StartLocal = TimeZoneInfo.ConvertTimeFromUtc(start, zone) });
                    }
        return list.OrderBy(o => o.StartUtc).Take(max).ToList();
    }

    // "2h 05m" an hour or more ahead, "4m 09s" under an hour.
    public static string Countdown(TimeSpan t)
    {
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        return t.TotalHours >= 1 ? (int)t.TotalHours + "h " + t.Minutes.ToString("00") + "m" : t.Minutes + "m " + t.Seconds.ToString("00") + "s";
    }

    // The zone's short name at that moment, daylight-saving aware: "PDT" for "Pacific Daylight
    // Time". Names that are already short (as other systems give them) are kept.
    public static string ShortZone(TimeZoneInfo zone, DateTime utcNow)
    {
        if (zone.BaseUtcOffset == TimeSpan.Zero && !zone.SupportsDaylightSavingTime) return "UTC";
        string name = zone.IsDaylightSavingTime(DateTime.SpecifyKind(utcNow, DateTimeKind.Utc)) ? zone.DaylightName : zone.StandardName;
        if (string.IsNullOrEmpty(name)) return zone.Id;
        if (name.IndexOf(' ') < 0) return name;
        return string.Concat(name.Split(' ').Where(w => w.Length > 0 && char.IsLetter(w[0])).Select(w => char.ToUpperInvariant(w[0])));
    }
}
