/*
 * Holds the mod's version string as one compile-time constant.
 */
namespace WelteNia;

internal static class ModVersion
{
    internal const string Current = "1.7.1";
}
