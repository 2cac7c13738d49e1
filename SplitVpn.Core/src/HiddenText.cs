// Stand-in for the product's hidden strings: each member returns its own name, a distinct token
// that is not the hidden text. Routing keys, prefixes and messages built from it are tokens too.
#pragma warning disable CS8981
namespace fa;

/// <summary>
/// Each method is a parameterless static call that returns a compile-time constant from nameof.
/// Callers get the same interned string on every call, and no call allocates.
/// </summary>
public static class ft
{
    /// <summary>
    /// The @ lets the keyword as serve as a method name; nameof drops the @, so the result is as.
    /// </summary>
    public static string @as() => nameof(@as);
    /// <summary>
    /// BA and BE also exist on dn in SplitVpn.Windows, and those methods return the same strings.
    /// </summary>
    public static string BA() => nameof(BA);
    public static string BE() => nameof(BE);
    public static string FB() => nameof(FB);
    public static string Fc() => nameof(Fc);
    public static string G() => nameof(G);
    public static string K() => nameof(K);
    public static string L() => nameof(L);
    public static string P() => nameof(P);
    public static string Q() => nameof(Q);
    public static string R() => nameof(R);
    public static string aC() => nameof(aC);
    public static string aF() => nameof(aF);
    public static string aG() => nameof(aG);
    public static string aO() => nameof(aO);
    public static string aQ() => nameof(aQ);
    public static string aR() => nameof(aR);
    public static string aS() => nameof(aS);
    /// <summary>
    /// aT here and at further down are distinct methods because C# is case-sensitive. Their results
    /// differ only by case, so an ordinal comparison tells them apart and an ignore-case comparison
    /// does not.
    /// </summary>
    public static string aT() => nameof(aT);
    public static string aU() => nameof(aU);
    public static string aV() => nameof(aV);
    public static string aW() => nameof(aW);
    public static string aX() => nameof(aX);
    public static string aY() => nameof(aY);
    public static string aZ() => nameof(aZ);
    public static string ab() => nameof(ab);
    public static string ac() => nameof(ac);
    public static string ap() => nameof(ap);
    public static string aq() => nameof(aq);
    public static string ar() => nameof(ar);
    public static string at() => nameof(at);
    public static string au() => nameof(au);
    public static string av() => nameof(av);
    public static string aw() => nameof(aw);
    public static string ax() => nameof(ax);
    public static string ay() => nameof(ay);
    public static string az() => nameof(az);
    /// <summary>
    /// From here on every name is a single letter, so each of these methods yields a one-character
    /// string.
    /// </summary>
    public static string d() => nameof(d);
    public static string g() => nameof(g);
    public static string h() => nameof(h);
    public static string j() => nameof(j);
    public static string k() => nameof(k);
    public static string o() => nameof(o);
    public static string p() => nameof(p);
    public static string q() => nameof(q);
    public static string r() => nameof(r);
    public static string t() => nameof(t);
    public static string w() => nameof(w);
}
