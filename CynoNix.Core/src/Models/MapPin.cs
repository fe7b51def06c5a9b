namespace CynoNix.Core.Models;

/// <summary>
/// Pin shown on the desktop-style world map.
/// Coordinates stored as WGS84 lat/lng; the view normalizes them into screen space.
/// </summary>
public sealed class MapPin
{
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public string Hostname { get; set; } = "";
    public string Title { get; set; } = "";
    public bool IsSelected { get; set; }
    public bool IsBookmarked { get; set; }
    public bool IsDirect { get; set; }

    // Normalized 0–1 coords using equirectangular projection (lat/lng → x/y).
    public double NormX => (Longitude + 180.0) / 360.0;
    /// <summary>
    /// London (51.5, -0.1) maps to x ≈ 0.500 and y ≈ 0.214, and y grows southward. Nothing clamps
    /// the inputs, so values outside ±90/±180 land outside 0–1.
    /// </summary>
    public double NormY => (90.0 - Latitude) / 180.0;
}
