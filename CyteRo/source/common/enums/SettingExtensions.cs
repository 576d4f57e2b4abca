/*
 * Maps a Setting value to its storage key name: the two listed values return their own
 * identifiers, and any other value returns null.
 */
namespace CyteRo.source.common.enums
{
    public static class SettingExtensions
    {
        public static string Name(this Setting setting)
        {
            switch (setting)
            {
                case Setting.CALENDAR_PROVIDER:
                    return "CALENDAR_PROVIDER";
                case Setting.CALENDAR_PROVIDER_REFRESH_TOKEN:
                    return "CALENDAR_PROVIDER_REFRESH_TOKEN";
            }
            return null;
        }
    }
}
