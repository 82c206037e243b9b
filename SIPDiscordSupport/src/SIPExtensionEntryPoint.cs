/*
 * Registers DiscordIntegration as a platform with the base plugin.
 */
using StreamerIntegrationPlus;

namespace SIPDiscordSupport;

public static class SIPExtensionEntryPoint
{
    static void Extend()
    {
        StreamerIntegrationBasePlugin.RegisterPlatform<DiscordIntegration>();
    }
}
