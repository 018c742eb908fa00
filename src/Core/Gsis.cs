namespace MyDataDocs.Core;

public sealed partial class AfmNameResolver
{
    /// <summary>Nine digits whose last is the check digit: Σ dᵢ·2^(9-i) over the first eight, mod 11, mod 10.
    /// 000000000 passes the arithmetic but is no real number.</summary>
    public static bool IsValidGreekAfm(string afm)
    {
        if (afm == null || afm.Length != 9 || !afm.All(c => c is >= '0' and <= '9') || afm == "000000000") return false;
        var sum = 0;
        for (var i = 0; i < 8; i++) sum += (afm[i] - '0') << (8 - i);
        return sum % 11 % 10 == afm[8] - '0';
    }
}
