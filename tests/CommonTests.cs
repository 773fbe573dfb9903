/*
 * Pins the behavior of three shared helpers: version ordering, glob-to-regex matching on relative
 * paths, and quoting one argument for a Windows command line.
 */
using Xunit;

public class CommonTests
{
    [Fact]
    public void CompareVersionOrdersDottedPartsAndRepairs()
    {
        // Parts compare as numbers, so 10 beats 9, even though "1.10" sorts before "1.9" as text.
        Assert.True(Common.CompareVersion("1.10", "1.9") > 0);
        Assert.True(Common.CompareVersion("1.2", "1.2.1") < 0);
        // A missing part counts as 0; only the ordinal tie-break tells "1.2" from "1.2.0".
        Assert.True(Common.CompareVersion("1.2.0.1", "1.2") > 0);
        Assert.True(Common.CompareVersion("1.2-repair1", "1.2") > 0);
        // Repair numbers also compare numerically, 2 before 10, and a repair of 1.2 still ranks
        // below 1.3.
        Assert.True(Common.CompareVersion("1.2-repair2", "1.2-repair10") < 0);
        Assert.True(Common.CompareVersion("1.2-repair9", "1.3") < 0);
        Assert.Equal(0, Common.CompareVersion("2.0", "2.0"));
    }

    [Fact]
    public void GlobMatchesSegmentsSlashesAndCase()
    {
        Assert.Matches(Common.Glob("**/*.pyc"), "a/b/c.pyc");
        Assert.Matches(Common.Glob("**/*.pyc"), "c.pyc");
        Assert.Matches(Common.Glob("logs/**"), "logs/x/y.txt");
        Assert.DoesNotMatch(Common.Glob("*.log"), "sub/a.log");
        Assert.Matches(Common.Glob("a?.txt"), "ab.txt");
        Assert.DoesNotMatch(Common.Glob("a?.txt"), "a/.txt");
        // A backslash in the pattern acts as a slash, and case is ignored.
        Assert.Matches(Common.Glob(@"Data\*.DB"), "data/state.db");
        Assert.DoesNotMatch(Common.Glob("a.txt"), "a.txt.bak");
    }

    [Fact]
    public void QuoteFollowsCommandLineToArgvRules()
    {
        Assert.Equal("plain", Common.Quote("plain"));
        Assert.Equal("\"\"", Common.Quote(""));
        Assert.Equal("\"a b\"", Common.Quote("a b"));
        Assert.Equal("\"say \\\"hi\\\"\"", Common.Quote("say \"hi\""));
        Assert.Equal("\"C:\\dir x\\\\\"", Common.Quote("C:\\dir x\\"));
        // A quote forces wrapping. The single backslash before the quote becomes three, so the
        // result is an escaped backslash followed by an escaped quote.
        Assert.Equal("\"a\\\\\\\"b\"", Common.Quote("a\\\"b"));
        Assert.Equal(@"C:\no\quote\", Common.Quote(@"C:\no\quote\"));
    }
}
