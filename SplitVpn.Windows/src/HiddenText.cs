// Stand-in for the product's hidden strings: each member returns its own name, a distinct token
// that is not the hidden text. Process names, markers, queries and messages built from it are tokens too.
#pragma warning disable CS8981
namespace bz;

/// <summary>
/// Every method takes no arguments and returns a constant string equal to its own identifier, fixed
/// at compile time by nameof. Renaming a method changes the string it yields and anything compared
/// against that string.
/// </summary>
public static class dn
{
    /// <summary>
    /// Names differ only by case, so BA and Ba are separate methods. Their results, BA and Ba, are
    /// unequal under an ordinal comparison and equal under an ignore-case comparison.
    /// </summary>
    public static string BA() => nameof(BA);
    public static string BB() => nameof(BB);
    public static string BC() => nameof(BC);
    public static string BD() => nameof(BD);
    /// <summary>
    /// BE here and BE on ft in the Core library both return BE, so values from the two classes can
    /// coincide.
    /// </summary>
    public static string BE() => nameof(BE);
    public static string BF() => nameof(BF);
    public static string BG() => nameof(BG);
    public static string BH() => nameof(BH);
    public static string BI() => nameof(BI);
    public static string BJ() => nameof(BJ);
    public static string BK() => nameof(BK);
    public static string BL() => nameof(BL);
    public static string BM() => nameof(BM);
    public static string BN() => nameof(BN);
    public static string BO() => nameof(BO);
    public static string BP() => nameof(BP);
    public static string Ba() => nameof(Ba);
    public static string Bb() => nameof(Bb);
    public static string Bc() => nameof(Bc);
    public static string Bd() => nameof(Bd);
    public static string Be() => nameof(Be);
    public static string Bf() => nameof(Bf);
    public static string Bg() => nameof(Bg);
    public static string Bh() => nameof(Bh);
    public static string Bi() => nameof(Bi);
    public static string Bj() => nameof(Bj);
    public static string Bk() => nameof(Bk);
    public static string Bl() => nameof(Bl);
    public static string Bm() => nameof(Bm);
    public static string Bn() => nameof(Bn);
    public static string Bo() => nameof(Bo);
    public static string aD() => nameof(aD);
    public static string aK() => nameof(aK);
    public static string aW() => nameof(aW);
    public static string aX() => nameof(aX);
    public static string aY() => nameof(aY);
    public static string aZ() => nameof(aZ);
    public static string ad() => nameof(ad);
    public static string aw() => nameof(aw);
    public static string ax() => nameof(ax);
    public static string ay() => nameof(ay);
    public static string az() => nameof(az);
    /// <summary>
    /// b is a single-letter name, so it yields a one-character string; u at the end does the same.
    /// </summary>
    public static string b() => nameof(b);
    public static string bR() => nameof(bR);
    public static string bS() => nameof(bS);
    public static string bT() => nameof(bT);
    public static string bU() => nameof(bU);
    public static string bV() => nameof(bV);
    public static string bq() => nameof(bq);
    public static string br() => nameof(br);
    public static string bs() => nameof(bs);
    public static string bt() => nameof(bt);
    public static string bu() => nameof(bu);
    public static string u() => nameof(u);
}
