/*
 * Holds the application's version string as a compile-time constant.
 */
namespace SolviDor.App;

public static class AppVersion
{
    public const string CurrentVersion = "3.8.0";
}
