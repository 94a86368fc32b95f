/*
 * Creates the shared settings instance once, at type initialization.
 */
namespace IxteRia.ManagedXll
{
    partial class IxteRiaUserSettings
    {
        internal static IxteRiaUserSettings _instance = new IxteRiaUserSettings();
    }
}
