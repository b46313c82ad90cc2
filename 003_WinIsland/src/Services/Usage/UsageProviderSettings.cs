/*
 * Each provider's on/off switch, kept in the settings' UsageProviders map; a provider with no entry
 * is on.
 */
namespace WinIsland.Services.Usage;

public static class UsageProviderSettings
{
    public static bool IsEnabled(AppSettings settings, string providerId) =>
        !settings.UsageProviders.TryGetValue(providerId, out var enabled) || enabled;

    public static void SetEnabled(AppSettings settings, string providerId, bool enabled) =>
        settings.UsageProviders[providerId] = enabled;
}
