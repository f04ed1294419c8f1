/*
 * Checks how a machine id is cleaned, compared and cached: Normalize turns a raw component into a
 * trimmed upper-case value or an empty string, IsSameMachine compares two ids built from three
 * components, and MachineIdProvider reads its source again after a poor result, then keeps one.
 */
using RalveTor.Licensing.Core;
using Xunit;

namespace RalveTor.Tests.Licensing;

/// <summary>Machine-id normalising, matching and caching: what binds a lease to this computer.</summary>
public class MachineIdTests
{
    [Theory]
    [InlineData(null, "")]
    [InlineData("  ab12-cd34 \t", "AB12-CD34")]
    [InlineData(" abc ", "")]
    [InlineData("0000", "")]
    [InlineData("ABAB", "ABAB")]
    public void Normalize_TrimsAndUppercases_AndDropsWeakValues(string? raw, string expected)
    {
        Assert.Equal(expected, MachineIdHasher.Normalize(raw!));
    }

    /// <summary>Components are written "mg,bb,sd"; an empty one is not available.</summary>
    [Theory]
    [InlineData(",,", ",,", false)]
    [InlineData("x,y,z", "x,y,w", true)]
    [InlineData("x,y,", "x,,z", false)]
    [InlineData("x,,", "x,y,z", true)]
    [InlineData("x,y,z", "x,,", true)]
    [InlineData("x,,", "w,y,z", false)]
    [InlineData(",y,", "x,,z", false)]
    public void IsSameMachine_NeedsTwoMatches_OrAllOfTheSmallerSide(string a, string b, bool same)
    {
        static MachineId Id(string parts)
        {
            string[] p = parts.Split(',');
            return new MachineId(p[0], p[1], p[2], "PC");
        }

        // Worked case "x,y," against "x,,z": only x is present on both sides, giving one match,
        // while the smaller side has two components, so the result is false.
        Assert.Equal(same, MachineId.IsSameMachine(Id(a), Id(b)));
    }

    [Fact]
    public void Provider_RereadsAfterAnError_KeepsTheRicherResult_ThenCaches()
    {
        var source = new ScriptedMachineSource(
            ("guid-1234", "board-5678", null, true),
            ("guid-1234", null, null, false),
            ("guid-1234", "board-5678", "disk-9012", false));
        var provider = new MachineIdProvider(source);

        MachineId first = provider.Get();
        MachineId second = provider.Get();
        MachineId third = provider.Get();

        Assert.Equal(2, first.ValidCount);
        Assert.Same(first, second);
        Assert.Same(second, third);
        // Two reads mean the provider read again after the flagged first result, kept the
        // two-component one over the one-component reread, and never made the third scripted read.
        Assert.Equal(2, source.Reads);
    }
}
