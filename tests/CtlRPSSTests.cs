/*
 * Unit tests that build fixed-position records in memory, write them to a temporary input file,
 * run ctlCoherRPSS for FINESS 987654321 and year 2023, and compare the result file, the log file
 * and the three counters. Line and Groups build records, Run does one full file round trip, and
 * Verdict turns a single record into "OK" or the reason it was logged with.
 */
using System;
using System.IO;
using System.Linq;
using QUATEVIA.API.PP.HAD.PAPRICA;
using Xunit;

public class CtlRPSSTests
{
    const string FINESS = "987654321";

    // A record: type, legal-entity FINESS (3..11), establishment FINESS (12..20), filler,
    // care date ddmmyyyy at 221..228, then the group block and entries of a grouped type.
    static string Line(string typ = "H02", string date = "15032023", string jur = "123456789",
                       string etb = FINESS, string tail = "")
        => (typ + jur + etb).PadRight(221, '0') + date + tail;

    /// <summary>
    /// The count is right-aligned in 10 characters, and each entry adds 21 zeros; Groups("2", 2)
    /// gives nine spaces, "2", then 42 zeros, 52 characters in all.
    /// </summary>
    static string Groups(string count, int entries) => count.PadLeft(10) + new string('0', entries * 21);

    static (bool ok, string[] res, string[] log, long lu, long ign, long err) Run(
        string[] lines, bool exDGF = false, bool exOQN = true, int period = 3)
    {
        // A fresh directory per call keeps runs apart, and the finally block deletes it even when
        // ctlCoherRPSS throws.
        string dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            string input = Path.Combine(dir, "in.txt"), res = Path.Combine(dir, "res.txt"), log = Path.Combine(dir, "log.txt");
            File.WriteAllLines(input, lines);
            bool ok = new CtlRPSS().ctlCoherRPSS(input, res, log, FINESS, exDGF, exOQN, period, 2023,
                                                 out long lu, out long ign, out long err);
            // Both output files are read here, before the finally block removes the directory.
            return (ok, File.ReadAllLines(res), File.ReadAllLines(log), lu, ign, err);
        }
        finally { Directory.Delete(dir, true); }
    }

    // "OK" when the line reaches the result file, else the reason it is logged with.
    static string Verdict(string line, bool exDGF = false, bool exOQN = true, int period = 3)
    {
        var r = Run(new[] { line }, exDGF, exOQN, period);
        // Single throws unless exactly one log line exists; removing the ":[line]" suffix leaves
        // the bracketed reason, such as "[HORS PERIODE]".
        return r.res.Length == 1 ? "OK" : r.log.Single().Replace(":[" + line + "]", "");
    }

    [Fact]
    public void SplitsAcceptedAndRejectedLines()
    {
        // Period 3 covers January to March 2023, so a care date of 1 April 2023 falls outside it.
        string h02 = Line(), h12 = Line("H12", tail: Groups("2", 2)), late = Line(date: "01042023");
        var r = Run(new[] { h02, h12, "", late });
        Assert.True(r.ok);
        Assert.Equal(new[] { h02, h12 }, r.res);
        Assert.Equal(new[] { "[HORS PERIODE]:[" + late + "]" }, r.log);
        // The blank line is counted as read and ignored, but it is neither written nor logged.
        Assert.Equal((4L, 1L, 1L), (r.lu, r.ign, r.err));
    }

    [Fact]
    public void RecordType()
    {
        Assert.Equal("[FMT H02/H12/HA2/HB2 ATTENDUS]", Verdict(Line("H03")));
        Assert.Equal("OK", Verdict(Line("ha2")));
        Assert.Equal("OK", Verdict(Line("HB2", tail: Groups("1", 1))));
    }

    [Fact]
    public void LengthAndFormat()
    {
        // A plain record is 229 characters (221 plus the 8-digit date), so cutting it to 228 makes
        // it too short.
        Assert.Equal("[LONGUEUR INCORRECTE]", Verdict(Line().Substring(0, 228)));
        Assert.Equal("[LONGUEUR INCORRECTE]", Verdict(Line("H12", tail: Groups("4", 4)) + "0"));
        Assert.Equal("[LONGUEUR INCORRECTE]", Verdict(Line(tail: "0")));
        // A count of 3 with only 2 entries of 21 characters gives a wrong length.
        Assert.Equal("[LONGUEUR INCORRECTE]", Verdict(Line("H12", tail: Groups("3", 2))));
        Assert.Equal("[LONGUEUR INCORRECTE]", Verdict(Line("H12", tail: Groups("0", 0))));
        Assert.Equal("OK", Verdict(Line("H12", tail: Groups("4", 4))));
        Assert.Equal("[ERREUR FORMAT]", Verdict(Line("H12", tail: Groups(" ", 2))));
    }

    [Fact]
    public void GroupCountIsReadAfreshForEachLine()
    {
        // If the count from the valid line were reused, badCount would be accepted and noCount
        // would not be a format error.
        string valid = Line("H12", tail: Groups("2", 2)), badCount = Line("H12", tail: Groups("X", 2)), noCount = Line("H12");
        var r = Run(new[] { valid, badCount, noCount });
        Assert.Equal(new[] { valid }, r.res);
        Assert.Equal(new[] { "[LONGUEUR INCORRECTE]:[" + badCount + "]", "[ERREUR FORMAT]:[" + noCount + "]" }, r.log);
    }

    [Fact]
    public void AllowedCharacters()
    {
        Assert.Equal("OK", Verdict(Line("H02", jur: "az+ -AZ09")));
        Assert.Equal("[CARACTERE ILLICITE]", Verdict(Line("H02", jur: "12345678*")));
        Assert.Equal("[CARACTERE ILLICITE]", Verdict(Line("H02", jur: "12345678é")));
    }

    [Fact]
    public void FinessFlags()
    {
        // etbOnly has the FINESS in the establishment field, and jurOnly has it in the
        // legal-entity field.
        string etbOnly = Line(), jurOnly = Line(jur: FINESS, etb: "111111111");
        Assert.Equal("OK", Verdict(etbOnly, exDGF: false, exOQN: true));
        Assert.Equal("[FINESS INCOHERENT]", Verdict(jurOnly, exDGF: false, exOQN: true));
        Assert.Equal("OK", Verdict(jurOnly, exDGF: true, exOQN: false));
        Assert.Equal("[FINESS INCOHERENT]", Verdict(etbOnly, exDGF: true, exOQN: false));
        Assert.Equal("OK", Verdict(Line(jur: FINESS), exDGF: true, exOQN: true));
        // With both flags false, a record is accepted even when neither field matches.
        Assert.Equal("OK", Verdict(Line(jur: "000000000", etb: "111111111"), exDGF: false, exOQN: false));
    }

    [Fact]
    public void Period()
    {
        Assert.Equal("OK", Verdict(Line(date: "01012023")));
        Assert.Equal("OK", Verdict(Line(date: "31032023")));
        // A space-padded day and month still parse as 5 March.
        Assert.Equal("OK", Verdict(Line(date: " 5 32023")));
        Assert.Equal("[HORS PERIODE]", Verdict(Line(date: "31122022")));
        Assert.Equal("[HORS PERIODE]", Verdict(Line(date: "01042023")));
        // Period 0 accepts a date at the end of December.
        Assert.Equal("OK", Verdict(Line(date: "31122023"), period: 0));
        // A non-numeric day is reported as out of period, not as a format error.
        Assert.Equal("[HORS PERIODE]", Verdict(Line(date: "AB032023")));
    }

    [Fact]
    public void FalseWhenNoLineIsAccepted()
    {
        var r = Run(new[] { "", Line("H03") });
        // The result is false when no record reaches the result file.
        Assert.False(r.ok);
        Assert.Empty(r.res);
        Assert.Equal((2L, 1L, 1L), (r.lu, r.ign, r.err));
    }
}
