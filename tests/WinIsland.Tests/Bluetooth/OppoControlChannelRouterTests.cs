/*
 * Which OPPO control channel is opened: Classic without an LE bond; with an LE bond, Classic first
 * only for a Classic-bonded device and GATT after it; an unready GATT service or an unknown LE
 * state becomes Transient.
 */
using EncoDeck.Bluetooth.LeAudio;
using EncoDeck.Protocol.Transport;

namespace WinIsland.Tests.Bluetooth;

public sealed class OppoControlChannelRouterTests
{
    /// <summary>
    /// Row three traces the fallback: both bonds are present and the Classic open fails, so both
    /// openers run in the order "classic,gatt" and GATT's Success is the result. Row four passes
    /// GATT's Timeout through unchanged, while row five expects GATT's Unavailable to come back as
    /// Transient.
    /// </summary>
    [Theory]
    [InlineData(false, false, ChannelOpenStatus.Success, ChannelOpenStatus.Success, "classic", ChannelOpenStatus.Success)]
    [InlineData(true, true, ChannelOpenStatus.Success, ChannelOpenStatus.Success, "classic", ChannelOpenStatus.Success)]
    [InlineData(true, true, ChannelOpenStatus.Failed, ChannelOpenStatus.Success, "classic,gatt", ChannelOpenStatus.Success)]
    [InlineData(true, false, ChannelOpenStatus.Success, ChannelOpenStatus.Timeout, "gatt", ChannelOpenStatus.Timeout)]
    [InlineData(true, false, ChannelOpenStatus.Success, ChannelOpenStatus.Unavailable, "gatt", ChannelOpenStatus.Transient)]
    public async Task Chooses_the_channel_by_the_bonds(bool leBonded, bool classicBond, ChannelOpenStatus classic,
        ChannelOpenStatus gatt, string expectedOpens, ChannelOpenStatus expected)
    {
        // Records each open attempt in call order, so the joined string checks both which openers
        // ran and in what order.
        var opens = new List<string>();

        // The delegates are passed as LE-bond query, GATT opener, Classic opener, then
        // Classic-bond predicate; each opener logs its name before returning the row's status for
        // its channel.
        var result = await OppoControlChannelRouter.OpenAsync(
            () => Task.FromResult(leBonded),
            () => { opens.Add("gatt"); return Task.FromResult(ChannelOpenResult.Failed(gatt, "gatt")); },
            () => { opens.Add("classic"); return Task.FromResult(ChannelOpenResult.Failed(classic, "classic")); },
            () => classicBond);

        Assert.Equal(expectedOpens, string.Join(",", opens));
        Assert.Equal(expected, result.Status);
    }

    [Fact]
    public async Task An_unknown_LE_bond_state_opens_nothing()
    {
        var opened = false;

        // The LE-bond delegate throws instead of answering, and no Classic-bond predicate is
        // passed.
        var result = await OppoControlChannelRouter.OpenAsync(
            () => throw new InvalidOperationException("no radio"),
            () => { opened = true; return Task.FromResult(ChannelOpenResult.Failed(ChannelOpenStatus.Success, "")); },
            () => { opened = true; return Task.FromResult(ChannelOpenResult.Failed(ChannelOpenStatus.Success, "")); });

        // Neither opener may run once the LE state cannot be read.
        Assert.False(opened);
        Assert.Equal(ChannelOpenStatus.Transient, result.Status);
    }
}
