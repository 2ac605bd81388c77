using System.Globalization;
using Rhino;
using Rhino.Geometry;

/// <summary>
/// Provide the method ToGBString with desimal dot
/// </summary>
public static class FloatExtensions
{
    public static string ToGBString(this float value)
    {
        // Fixed en-GB culture keeps the decimal dot whatever the current culture.
        return value.ToString(CultureInfo.GetCultureInfo("en-GB"));
    }
}
