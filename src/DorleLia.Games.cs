using System.Collections.Generic;

namespace DorleLia
{
    // The catalog: launcher info, news and the games on offer.
    public class CatalogGame { public string id, title, tagline, about, cover, art, rating, type, play, manifest, platforms, version; public double size; }
    /// <summary>
    /// Field names are the JSON keys JavaScriptSerializer matches, so renaming one stops that value
    /// from loading.
    /// </summary>
    public class NewsItem { public string d, t, x; }
    public class Catalog { public string launcher, launcherUrl, launcherSha, discord; public List<NewsItem> news = new List<NewsItem>(); public List<CatalogGame> games = new List<CatalogGame>(); }

    // A game in the local library.
    public class Installed { public string version, dir; public long t; }
}
