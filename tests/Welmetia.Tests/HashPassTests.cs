/*
 * Checks HashPassForm's static helpers without opening its window: the four digests of a file,
 * matching a pasted digest against them, and generating passwords and passphrases from the form's
 * character sets and word list.
 */
namespace Welmetia.Tests;

public class HashPassTests
{
    /// <summary>
    /// Expected digests of a file that holds the three bytes "abc", in the order ComputeHashes
    /// returns them. MatchName must name index 0 SHA-256 and index 2 MD5.
    /// </summary>
    private static readonly string[] Abc =
    {
        "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad",
        "a9993e364706816aba3e25717850c26c9cd0d89d",
        "900150983cd24fb0d6963f7d28e17f72",
        "ddaf35a193617abacc417349ae20413112e6fa4e89a97ea20a9eeee64b55d39a2192992a274fc1a836ba3c23a3feebbd454d4423643ce80e2a9ac94fa54ca49f",
    };

    [UiFact]
    public void FourDigestsOfAKnownFile()
    {
        var f = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        File.WriteAllText(f, "abc");
        Assert.Equal(Abc, HashPassForm.ComputeHashes(f, null, CancellationToken.None));
    }

    [UiFact]
    public void VerifyIgnoresCaseAndSpaces()
    {
        // Spaces, a newline and upper case are all ignored before the comparison, so this input
        // still matches the first digest.
        Assert.Equal("SHA-256", HashPassForm.MatchName(" BA7816BF8F01CFEA 414140DE5DAE2223B00361A396177A9CB410FF61F20015AD\n", Abc));
        Assert.Equal("MD5", HashPassForm.MatchName(Abc[2], Abc));
        Assert.Null(HashPassForm.MatchName(Abc[2].Replace('9', '8'), Abc));
        // A row of empty digests yields no match for non-empty input.
        Assert.Null(HashPassForm.MatchName("abc", new[] { "", "", "", "" }));
    }

    [UiFact]
    public void PasswordUsesOnlyTheChosenSets()
    {
        var all = HashPassForm.MakePassword(20, true, true, true, true);
        Assert.Equal(20, all.Length);
        Assert.All(all, ch => Assert.Contains(ch, HashPassForm.Upper + HashPassForm.Lower + HashPassForm.Digits + HashPassForm.Symbols));
        Assert.All(HashPassForm.MakePassword(20, false, false, true, false), ch => Assert.Contains(ch, HashPassForm.Digits));
        // With no set chosen, the result is an empty string rather than an error, whatever the
        // length.
        Assert.Equal("", HashPassForm.MakePassword(20, false, false, false, false));
    }

    [UiFact]
    public void PassphraseIsWordsJoinedBySeparator()
    {
        var words = HashPassForm.MakePassphrase(5, "-").Split('-');
        Assert.Equal(5, words.Length);
        Assert.All(words, w => Assert.Contains(w, HashPassForm.Words));
    }
}
