/*
 * Maps server names to approximate latitude/longitude pairs and builds world-map pins from them. A
 * fixed, case-insensitive table of country names, cities and short codes is searched first by
 * substring against the server title. If that fails, the hostname's first label and its dash- or
 * underscore-separated pieces are looked up exactly. ToMapPin calls Resolve and copies the result,
 * along with the server's hostname, title and direct flag, into a MapPin, or returns null when
 * nothing matches. The table is only read after static initialization, so lookups share no mutable
 * state.
 */
using System.Collections.Generic;
using System.Linq;

namespace CynoNix.Core.Models;

/// <summary>
/// Static coordinate lookup so we can drop pins on the world map. Keys are matched
/// as case-insensitive "contains" checks against the server title —
/// e.g. "Japan 2" contains "japan" → (35.7, 139.7). When several keys match, the
/// longest key wins, so "New York 1" resolves to the New York entry rather than a
/// shorter token.
/// </summary>
public static class ServerCoordinates
{
    /// <summary>
    /// Built with OrdinalIgnoreCase, so the hostname lookups below match "uk", "UK" and "Uk" alike.
    /// Several aliases point at the same pair; for example "Japan", "JP" and "Tokyo" all give
    /// (35.7, 139.7).
    /// </summary>
    private static readonly Dictionary<string, (double Lat, double Lng)> CoordinateMap =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            // UK
            ["UK"] = (51.5, -0.1),
            ["London"] = (51.5, -0.1),
            ["GB"] = (51.5, -0.1),

            // Western Europe
            ["Netherlands"] = (52.4, 4.9),
            ["NL"] = (52.4, 4.9),
            ["Holland"] = (52.4, 4.9),
            ["Germany"] = (50.1, 8.7),
            ["DE"] = (50.1, 8.7),
            ["Frankfurt"] = (50.1, 8.7),
            ["France"] = (48.9, 2.3),
            ["FR"] = (48.9, 2.3),
            ["Paris"] = (48.9, 2.3),
            ["Spain"] = (40.4, -3.7),
            ["SP"] = (40.4, -3.7),
            ["ES"] = (40.4, -3.7),
            ["Italy"] = (41.9, 12.5),
            ["IT"] = (41.9, 12.5),
            ["Sweden"] = (59.3, 18.1),
            ["SWE"] = (59.3, 18.1),
            ["SE"] = (59.3, 18.1),
            ["Switzerland"] = (47.4, 8.5),
            ["Swiss"] = (47.4, 8.5),
            ["CH"] = (47.4, 8.5),
            ["Poland"] = (52.2, 21.0),
            ["PL"] = (52.2, 21.0),
            ["Romania"] = (44.4, 26.1),
            ["Romainia"] = (44.4, 26.1), // typo seen in hostnames
            ["RO"] = (44.4, 26.1),
            ["Slovakia"] = (48.1, 17.1),
            ["SK"] = (48.1, 17.1),
            ["Czech"] = (50.1, 14.4),
            ["CZ"] = (50.1, 14.4),
            ["Austria"] = (48.2, 16.4),
            ["AT"] = (48.2, 16.4),
            ["Norway"] = (59.9, 10.8),
            ["NO"] = (59.9, 10.8),
            ["Denmark"] = (55.7, 12.6),
            ["DK"] = (55.7, 12.6),
            ["Finland"] = (60.2, 24.9),
            ["FI"] = (60.2, 24.9),
            ["Belgium"] = (50.8, 4.4),
            ["BE"] = (50.8, 4.4),
            ["Ireland"] = (53.3, -6.3),
            ["IE"] = (53.3, -6.3),
            ["Portugal"] = (38.7, -9.1),
            ["PT"] = (38.7, -9.1),
            ["Greece"] = (37.98, 23.73),
            ["GR"] = (37.98, 23.73),
            ["Hungary"] = (47.5, 19.0),
            ["HU"] = (47.5, 19.0),
            ["Bulgaria"] = (42.7, 23.3),
            ["BG"] = (42.7, 23.3),
            ["Serbia"] = (44.8, 20.5),
            ["RS"] = (44.8, 20.5),
            ["Ukraine"] = (50.4, 30.5),
            ["UA"] = (50.4, 30.5),
            ["Russia"] = (55.75, 37.6),
            ["RU"] = (55.75, 37.6),
            ["Moscow"] = (55.75, 37.6),

            // North America
            ["USA"] = (39.0, -98.0),
            ["US"] = (39.0, -98.0),
            ["New York"] = (40.7, -74.0),
            ["NY"] = (40.7, -74.0),
            ["Los Angeles"] = (34.05, -118.2),
            ["LA"] = (34.05, -118.2),
            ["Kansas"] = (39.1, -94.6),
            ["KS"] = (39.1, -94.6),
            ["Santa Clara"] = (37.35, -121.95),
            ["San Francisco"] = (37.8, -122.4),
            ["SF"] = (37.8, -122.4),
            ["Chicago"] = (41.9, -87.6),
            ["Miami"] = (25.8, -80.2),
            ["Dallas"] = (32.8, -96.8),
            ["Seattle"] = (47.6, -122.3),
            ["Atlanta"] = (33.7, -84.4),
            ["Canada"] = (45.5, -73.6),
            ["CA"] = (45.5, -73.6),
            ["Toronto"] = (43.65, -79.4),
            ["Vancouver"] = (49.3, -123.1),
            ["Mexico"] = (19.4, -99.1),
            ["MX"] = (19.4, -99.1),

            // South America
            ["Brazil"] = (-23.6, -46.6),
            ["BR"] = (-23.6, -46.6),
            ["Sao Paulo"] = (-23.6, -46.6),
            ["Argentina"] = (-34.6, -58.4),
            ["AR"] = (-34.6, -58.4),
            ["Chile"] = (-33.4, -70.7),
            ["CL"] = (-33.4, -70.7),
            ["Colombia"] = (4.7, -74.1),
            ["CO"] = (4.7, -74.1),

            // Asia-Pacific
            ["Japan"] = (35.7, 139.7),
            ["JP"] = (35.7, 139.7),
            ["Tokyo"] = (35.7, 139.7),
            ["South Korea"] = (37.6, 127.0),
            ["KR"] = (37.6, 127.0),
            ["Singapore"] = (1.35, 103.8),
            ["SG"] = (1.35, 103.8),
            ["Hong Kong"] = (22.3, 114.2),
            ["HK"] = (22.3, 114.2),
            ["Taiwan"] = (25.0, 121.5),
            ["TW"] = (25.0, 121.5),
            ["India"] = (19.1, 72.9),
            ["IN"] = (19.1, 72.9),
            ["Mumbai"] = (19.1, 72.9),
            ["Thailand"] = (13.75, 100.5),
            ["TH"] = (13.75, 100.5),
            ["Vietnam"] = (21.0, 105.8),
            ["VN"] = (21.0, 105.8),
            ["Malaysia"] = (3.1, 101.7),
            ["MY"] = (3.1, 101.7),
            ["Indonesia"] = (-6.2, 106.8),
            ["ID"] = (-6.2, 106.8),
            ["Philippines"] = (14.6, 121.0),
            ["PH"] = (14.6, 121.0),
            ["China"] = (39.9, 116.4),
            ["CN"] = (39.9, 116.4),
            ["Pakistan"] = (33.7, 73.0),
            ["PK"] = (33.7, 73.0),
            ["UAE"] = (25.2, 55.3),
            ["AE"] = (25.2, 55.3),
            ["Dubai"] = (25.2, 55.3),
            ["Israel"] = (32.1, 34.8),
            ["IL"] = (32.1, 34.8),
            ["Turkey"] = (41.0, 29.0),
            ["TK"] = (41.0, 29.0),
            ["TR"] = (41.0, 29.0),
            ["Saudi"] = (24.7, 46.7),
            ["SA"] = (24.7, 46.7),
            ["South Africa"] = (-33.9, 18.4),
            ["ZA"] = (-33.9, 18.4),
            ["Nigeria"] = (6.45, 3.4),
            ["NG"] = (6.45, 3.4),
            ["Egypt"] = (30.0, 31.2),
            ["EG"] = (30.0, 31.2),
            ["Kenya"] = (-1.3, 36.8),
            ["KE"] = (-1.3, 36.8),

            // Oceania
            ["Australia"] = (-33.9, 151.2),
            ["AU"] = (-33.9, 151.2),
            ["Sydney"] = (-33.9, 151.2),
            ["New Zealand"] = (-36.8, 174.8),
            ["NZ"] = (-36.8, 174.8),
            ["Auckland"] = (-36.8, 174.8),
        };

    /// <summary>
    /// Resolve the coordinates for a server. Prefers a key contained in the title,
    /// falls back to the hostname's leading label (e.g. "uk" → UK). Returns null when no match.
    /// </summary>
    public static (double Lat, double Lng)? Resolve(string? serverTitle, string? hostname = null)
    {
        // The title is scanned against every key, so each call costs time in proportion to the
        // table size. A null or empty title goes straight to the hostname fallback.
        if (!string.IsNullOrEmpty(serverTitle))
        {
            // Longest matching key wins so "New York" beats "NY" and "Hong Kong" beats "HK".
            var ordered = CoordinateMap
                .Where(kv => serverTitle.Contains(kv.Key, System.StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(kv => kv.Key.Length)
                .ToList();
            // After the sort, ordered[0] is the longest contained key. For example, "Hong Kong 3"
            // also contains "NG" inside "Hong", but "Hong Kong" at 9 characters outranks it at 2.
            if (ordered.Count > 0)
                return ordered[0].Value;
        }

        // Reached only when the title is missing or matches no key at all.
        if (!string.IsNullOrEmpty(hostname))
        {
            // Only the text before the first dot counts, so "de-fra-1.example.net" gives
            // "de-fra-1". A hostname that begins with a dot gives an empty label, which the next
            // check skips.
            var label = hostname.Split('.')[0];
            if (!string.IsNullOrEmpty(label))
            {
                // A label that is itself a key, such as "sg", resolves directly without splitting.
                if (CoordinateMap.TryGetValue(label, out var exact))
                    return exact;

                // Also try any dash-split token of the leading label.
                foreach (var tok in label.Split('-', '_').Reverse())
                {
                    // Reverse makes the tokens run from last to first, so a later token wins.
                    // "de-fra-1" tries "1", then "fra", then "de", and returns Germany's (50.1,
                    // 8.7). Only exact key matches count here, unlike the substring scan on the
                    // title.
                    if (CoordinateMap.TryGetValue(tok, out var split))
                        return split;
                }
            }
        }

        // Null means no title key and no hostname token matched.
        return null;
    }

    /// <summary>
    /// The selection and bookmark flags come from the caller, while IsDirect is copied from the
    /// server itself.
    /// </summary>
    public static MapPin? ToMapPin(ServerInfo server, bool isSelected = false, bool isBookmarked = false)
    {
        // The title is passed first, so a title match takes precedence over anything derived from
        // the hostname.
        var coords = Resolve(server.Title, server.Hostname);
        // A server whose coordinates cannot be resolved yields no pin at all, rather than one
        // placed at a default position.
        if (coords is null) return null;
        return new MapPin
        {
            Hostname = server.Hostname,
            Title = server.Title,
            Latitude = coords.Value.Lat,
            Longitude = coords.Value.Lng,
            IsSelected = isSelected,
            IsBookmarked = isBookmarked,
            IsDirect = server.IsDirect,
        };
    }
}
