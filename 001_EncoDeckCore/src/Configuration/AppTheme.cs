/*
 * Theme choice for the app. System is value 0, the default.
 */
namespace EncoDeck.Core.Configuration;

public enum AppTheme
{
    System,
    Light,
    Dark,
    FollowApp = 3
}
