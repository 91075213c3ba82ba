// The news snapshot (launcher/news.json, offline copy news.json in the state folder) that
// ParseNews reads with JavaScriptSerializer. Times are ISO-8601 strings; the id stays a string
// because Discord ids exceed 2^53.
public class NewsFeed { public string updatedAt; public NewsItem[] items; }
public class NewsItem { public string id, headline, summary, url, publishedAt; }
