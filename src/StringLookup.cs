using System.Globalization;

/// <summary>
/// The code's hidden strings. Their text is not part of this bundle, so each id yields a placeholder
/// made of its own decimal digits: distinct ids stay distinct, and nothing is decoded.
/// </summary>
internal static class StringLookup
{
    public static string od(int id)
    {
        return id.ToString(CultureInfo.InvariantCulture);
    }
}
