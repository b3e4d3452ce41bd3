/*
 * Holds a ReadOnly flag for configuration entries, false by default.
 */
using JetBrains.Annotations;

namespace ServerSync;

class ConfigurationManagerAttributes
{
	[UsedImplicitly] public bool? ReadOnly = false;
}
