using System;
using System.Globalization;

// The event schedule the launcher API serves (https://launcher-api.example/api/events) and the
// launcher caches as events-cache.json. Times are server time (Pacific), "HH:mm":
// {"events":[{"name":"Blood Moon","category":"boss","times":["00:00","04:00"],"minutes":20},
//            {"name":"Castle Siege","category":"pvp","days":["Wed"],"times":["21:00"],"minutes":60}]}
public sealed class EventFeed
{
    public ServerEvent[] events;

    // Throws on a body that is not a schedule, so a bad response never replaces the cache.
    public static EventFeed Parse(string raw)
    {
        var feed = Engine.Json.Deserialize<EventFeed>(raw);
        if (feed == null || feed.events == null) throw new FormatException("Not an event schedule");
        foreach (var e in feed.events)
        {
            if (e == null || string.IsNullOrWhiteSpace(e.name) || e.times == null || e.minutes <= 0) throw new FormatException("Bad event entry");
            foreach (var t in e.times) ServerEvent.Time(t);
        }
        return feed;
    }
}

// One scheduled event. category is event, boss, invasion or pvp; days (Mon…Sun) null means daily.
public sealed class ServerEvent
{
    public string name, category;
    public string[] days, times;
    public int minutes;

    internal static TimeSpan Time(string t) { return TimeSpan.ParseExact(t ?? "", @"hh\:mm", CultureInfo.InvariantCulture); }
    internal bool On(DayOfWeek day)
    {
        return days == null || Array.Exists(days, d => string.Equals(d, day.ToString().Substring(0, 3), StringComparison.OrdinalIgnoreCase));
    }
}
