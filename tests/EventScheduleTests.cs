/*
 * Checks the event schedule. Load turns a feed fetch into a live, cached or unavailable result: it
 * saves each good feed to a cache file and falls back to that file when a fetch fails. Upcoming
 * expands each event's daily times into occurrences sorted by start.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

public class EventScheduleTests
{
    const string Feed = "{\"events\":[{\"name\":\"Blood Moon\",\"category\":\"boss\",\"times\":[\"00:00\",\"04:00\",\"08:00\",\"12:00\",\"16:00\",\"20:00\"],\"minutes\":20},"
        + "{\"name\":\"Surge\",\"category\":\"event\",\"times\":[\"02:00\",\"06:00\",\"10:00\",\"14:00\",\"18:00\",\"22:00\"],\"minutes\":60}]}";

    [Fact]
    public void LoadIsLiveAndCachedThenFallsBackToTheCacheThenToTheMessage()
    {
        var dir = Path.Combine(Path.GetTempPath(), "events-" + Guid.NewGuid().ToString("N"));
        var cache = Path.Combine(dir, "events-cache.json");
        try
        {
            // A fetch returning valid JSON is live, its status counts the two events, and its text
            // is saved to the cache unchanged.
            var live = EventSchedule.Load(() => Feed, cache);
            Assert.True(live.Live);
            Assert.Equal("2 scheduled", live.Status);
            Assert.Equal(Feed, File.ReadAllText(cache));
            // Text that isn't JSON makes Load use the cached feed, marked Cached but not Live.
            var cached = EventSchedule.Load(() => "<html>", cache);
            Assert.True(cached.Cached && !cached.Live && cached.Feed.events.Length == 2);
            File.Delete(cache);
            // With no cache and a throwing fetch, Feed is null but Status still carries a message.
            var none = EventSchedule.Load(() => { throw new Exception("offline"); }, cache);
            Assert.True(none.Feed == null && !none.Live && !none.Cached && none.Status.Length > 0);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void UpcomingIsSortedCappedLocalAndKeepsOpenEvents()
    {
        var feed = EventFeed.Parse(Feed);
        var now = new DateTime(2025, 6, 2, 7, 10, 0, DateTimeKind.Utc);   // 00:10 PDT: Blood Moon open since 00:00
        var zone = TimeZoneInfo.CreateCustomTimeZone("Test+9", TimeSpan.FromHours(9), "Test+9", "Test+9");
        var next = EventSchedule.Upcoming(feed, now, zone, 2, 3);
        Assert.Equal(new[] { "Blood Moon", "Surge", "Blood Moon" }, next.Select(o => o.Event.name));
        // Feed times 00:00, 02:00 and 04:00 come out as 07, 09 and 11 UTC, seven hours later. The
        // first StartLocal, 16:00, is 07:00 UTC shifted by the +9 zone.
        Assert.Equal(new[] { 7, 9, 11 }, next.Select(o => o.StartUtc.Hour));
        Assert.True(next[0].Open(now) && !next[1].Open(now));
        Assert.Equal(new DateTime(2025, 6, 2, 16, 0, 0), next[0].StartLocal);
        // The 2 spans two days. Six times a day gives each event 12 occurrences, and Blood Moon
        // adds the one already open, so the cap of 60 is never reached.
        Assert.Equal(25, EventSchedule.Upcoming(feed, now, zone, 2, 60).Count);   // 13 Blood Moon (the open one too), 12 Surge
    }
}
