/*
 * Names the stored settings for the calendar provider and its refresh token.
 */
namespace CyteRo.source.common.enums {
    public enum Setting {
        CALENDAR_PROVIDER,
        CALENDAR_PROVIDER_REFRESH_TOKEN
    }
}
