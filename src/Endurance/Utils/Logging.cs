/*
 * Sends debug and error messages to the plug-in's shared log source.
 */
namespace Endurance.Utils;

public static class Logging
{
    public static void LogDebug(string message) => Plugin.ELogger.LogDebug(message);

    public static void LogError(string message) => Plugin.ELogger.LogError(message);
}
