/*
 * The plan quota of OpenCode Go, fetched with the user's key (QuotaUsageProvider). The address can be
 * pointed elsewhere with the WINISLAND_OPENCODE_GO_URL environment variable.
 */
namespace WinIsland.Services.Usage;

/// <summary>
/// 查询 OpenCode Go 套餐的用量额度；没有保存的 Key 时复用本机 opencode 登录。
/// </summary>
public sealed class OpenCodeGoUsageProvider : QuotaUsageProvider
{
    protected override string DefaultUsageUrl => "https://opencode.ai/zen/go/usage";

    protected override string UsageUrlVariable => "WINISLAND_OPENCODE_GO_URL";

    public override string Id => "opencode-go";

    public override string Name => "OpenCode Go";

    public override string ShortName => "OC";

    public override string Glyph => "◎";

    public override string EnvironmentKey => "OPENCODE_API_KEY";

    public override string Description => "套餐用量 · 5 小时 / 每周 / 每月";
}
