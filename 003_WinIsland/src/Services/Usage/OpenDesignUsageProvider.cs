/*
 * The plan quota of OpenDesign, fetched with the user's key (QuotaUsageProvider). The address can be
 * pointed elsewhere with the WINISLAND_OPENDESIGN_URL environment variable.
 */
namespace WinIsland.Services.Usage;

/// <summary>
/// 查询 OpenDesign 账户套餐的用量额度，凭据以 Bearer 方式发送。
/// </summary>
public sealed class OpenDesignUsageProvider : QuotaUsageProvider
{
    protected override string DefaultUsageUrl => "https://api.opendesign.ai/v1/usage";

    protected override string UsageUrlVariable => "WINISLAND_OPENDESIGN_URL";

    public override string Id => "opendesign";

    public override string Name => "OpenDesign";

    public override string ShortName => "OD";

    public override string Glyph => "◇";

    public override string EnvironmentKey => "OPENDESIGN_API_KEY";

    public override string Description => "套餐用量";
}
