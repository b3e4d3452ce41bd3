/*
 * A two-state switch for settings, which the config file stores by name.
 */
namespace Endurance.Utils;

public enum Toggle
{
    Off = 0,
    On = 1
}
