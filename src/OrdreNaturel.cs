using System.Text.RegularExpressions;

namespace AnimationFacile;

/// <summary>Range les noms de fichiers comme on les numérote : « image2 » avant « image10 ».</summary>
public sealed class OrdreNaturel : IComparer<string>
{
    public int Compare(string? x, string? y)
    {
        // Morceaux de texte et de chiffres en alternance : les chiffres sont aux indices impairs.
        string[] a = Regex.Split(x ?? "", @"(\d+)"), b = Regex.Split(y ?? "", @"(\d+)");
        for (int i = 0; i < Math.Min(a.Length, b.Length); i++)
        {
            int c;
            if (i % 2 == 0)
                c = string.Compare(a[i], b[i], StringComparison.CurrentCultureIgnoreCase);
            else
            {
                // Un nombre plus long (sans ses zéros de tête) est plus grand ; à longueur égale, chiffre par chiffre.
                string na = a[i].TrimStart('0'), nb = b[i].TrimStart('0');
                c = na.Length != nb.Length ? na.Length.CompareTo(nb.Length) : string.CompareOrdinal(na, nb);
            }
            if (c != 0) return c;
        }
        return a.Length != b.Length ? a.Length.CompareTo(b.Length) : string.CompareOrdinal(x, y);
    }
}
