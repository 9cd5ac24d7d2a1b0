/*
 * Checks how TimeZones turns wall-clock times into UTC inside and around daylight-saving changes.
 * Each case runs twice: with the system New York zone, and with a copy rebuilt from that zone's
 * exported definition. It also checks that UTC aliases return the shared UTC instance.
 */
using Calendar.Core.ICal;

namespace Calendar.Tests;

public class TimeZoneTests
{
    static readonly TimeZoneInfo NewYork = TimeZones.FindSystem("America/New_York")!;

    public static TheoryData<string> Zones => ["system", "definition"];

    /// <summary>
    /// The "definition" case round-trips the zone through ToDefinition and FromDefinition.
    /// </summary>
    static TimeZoneInfo Zone(string kind)
        => kind == "system" ? NewYork : TimeZones.FromDefinition("NY copy", TimeZones.ToDefinition(NewYork))!;

    [Theory]
    [MemberData(nameof(Zones))]
    public void WallClockTimesInGapsAndOverlapsFollowRfc5545(string kind)
    {
        var zone = Zone(kind);
        // 2:30 is skipped on 11 March 2007: read with the offset before the gap (EST), so 3:30 EDT.
        Assert.Equal(new DateTime(2007, 3, 11, 7, 30, 0), TimeZones.ToUtc(new DateTime(2007, 3, 11, 2, 30, 0), zone));
        // 1:30 comes twice on 4 November 2007: the first one, in EDT.
        Assert.Equal(new DateTime(2007, 11, 4, 5, 30, 0), TimeZones.ToUtc(new DateTime(2007, 11, 4, 1, 30, 0), zone));
        // A Local-kind value is still read as wall time in the given zone: 12:00 EDT (-04:00)
        // gives 16:00Z.
        Assert.Equal(new DateTime(2024, 7, 1, 16, 0, 0), TimeZones.ToUtc(new DateTime(2024, 7, 1, 12, 0, 0, DateTimeKind.Local), zone));
        // In January the offset is -05:00, so 12:00 gives 17:00Z.
        Assert.Equal(new DateTime(2024, 1, 1, 17, 0, 0), TimeZones.ToUtc(new DateTime(2024, 1, 1, 12, 0, 0), zone));
    }

    [Theory]
    [InlineData("UTC")]
    [InlineData("Etc/UTC")]
    public void UtcAliasesFindTheUtcInstance(string id) => Assert.Same(TimeZoneInfo.Utc, TimeZones.FindSystem(id));
}
