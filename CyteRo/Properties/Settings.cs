/*
 * Exposes the user-scoped settings as typed properties on one shared instance. Each getter and
 * setter goes through the base indexer with the property's own name, so that string must match the
 * name exactly or the lookup fails. The DefaultSettingValue text is converted to the property's
 * type and used until a value is saved; properties without one read as null until set. Values
 * written here last only for the run unless Save is called, as the database code does after
 * changing DatabasePath.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;

namespace CyteRo.Properties
{
    /// <summary>
    /// The user's settings, kept per user by the framework's settings provider.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so that reads and writes from several threads are
        /// serialized; Default hands out this one wrapper, so every caller shares the same values.
        /// </summary>
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string DatabasePath
        {
            // Empty by default, which the database code treats as no database chosen.
            get { return (string)this["DatabasePath"]; }
            set { this["DatabasePath"] = value; }
        }

        /// <summary>
        /// True until the settings of an earlier version have been carried over.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool UpdateRequired
        {
            // The framework keeps user settings per application version, so each new version
            // starts from these defaults with this flag true; that is the point at which
            // ApplicationSettingsBase.Upgrade can bring in the earlier values.
            get { return (bool)this["UpdateRequired"]; }
            set { this["UpdateRequired"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool EnableBetaFeatures
        {
            // Off unless the user turns it on and the settings are saved.
            get { return (bool)this["EnableBetaFeatures"]; }
            set { this["EnableBetaFeatures"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("$")]
        public string CurrencySymbol
        {
            get { return (string)this["CurrencySymbol"]; }
            set { this["CurrencySymbol"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("1")]
        public int NumberOfStores
        {
            // Parsed from the default text as an int; a saved value replaces it.
            get { return (int)this["NumberOfStores"]; }
            set { this["NumberOfStores"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool GroupEntriesByDepartment
        {
            get { return (bool)this["GroupEntriesByDepartment"]; }
            set { this["GroupEntriesByDepartment"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string RecipeViewModeDisplayName
        {
            get { return (string)this["RecipeViewModeDisplayName"]; }
            set { this["RecipeViewModeDisplayName"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("2000-01-01")]
        public DateTime LastUpdateCheck
        {
            // The date defaults are fixed text parsed into a DateTime, so these read as a real
            // date before the first check, cleanup or sync is recorded, not as DateTime.MinValue.
            get { return (DateTime)this["LastUpdateCheck"]; }
            set { this["LastUpdateCheck"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool DisableAutomaticCheckForUpdates
        {
            get { return (bool)this["DisableAutomaticCheckForUpdates"]; }
            set { this["DisableAutomaticCheckForUpdates"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("2000-01-01")]
        public DateTime LastCleanupDate
        {
            get { return (DateTime)this["LastCleanupDate"]; }
            set { this["LastCleanupDate"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("2000-01-01")]
        public DateTime LastSyncAttempt
        {
            get { return (DateTime)this["LastSyncAttempt"]; }
            set { this["LastSyncAttempt"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("2000-01-01")]
        public DateTime LastSyncSuccess
        {
            get { return (DateTime)this["LastSyncSuccess"]; }
            set { this["LastSyncSuccess"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("0.0.0.0")]
        public string LastVersionRun
        {
            // Held as a string; its default has the four-part version form.
            get { return (string)this["LastVersionRun"]; }
            set { this["LastVersionRun"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool ShowRestaurants
        {
            get { return (bool)this["ShowRestaurants"]; }
            set { this["ShowRestaurants"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool ShowNonRecipeFood
        {
            get { return (bool)this["ShowNonRecipeFood"]; }
            set { this["ShowNonRecipeFood"] = value; }
        }

        /// <summary>
        /// Kept only so VersionUtility can move it into the database; the database holds it now.
        /// </summary>
        [UserScopedSetting]
        public string CalendarProvider
        {
            // Has no default, so it reads null until something is stored.
            get { return (string)this["CalendarProvider"]; }
            set { this["CalendarProvider"] = value; }
        }

        [UserScopedSetting]
        public string CalendarProviderRefreshToken
        {
            // Holds the provider's refresh token, which lets calendar access be renewed without
            // signing in again; null until a sign-in stores one.
            get { return (string)this["CalendarProviderRefreshToken"]; }
            set { this["CalendarProviderRefreshToken"] = value; }
        }

        [UserScopedSetting]
        public StringCollection VisibleCalendars
        {
            // A StringCollection with no default reads null rather than empty, so a caller must
            // create one before adding names.
            get { return (StringCollection)this["VisibleCalendars"]; }
            set { this["VisibleCalendars"] = value; }
        }

        /// <summary>
        /// Addresses of the calendar providers' sign-in, token and API endpoints (Google, then Live
        /// Connect). A run can point them at a local replacement (README: stubs/CalendarServer).
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("https://accounts.google.com/o/oauth2/auth")]
        public string GoogleAuthorizeURI
        {
            // Each sign-in, token and API address can be changed per user like any other setting;
            // both API defaults end in '/'.
            get { return (string)this["GoogleAuthorizeURI"]; }
            set { this["GoogleAuthorizeURI"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("https://accounts.google.com/o/oauth2/token")]
        public string GoogleTokenURI
        {
            get { return (string)this["GoogleTokenURI"]; }
            set { this["GoogleTokenURI"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("https://www.googleapis.com/calendar/v3/")]
        public string GoogleApiURI
        {
            get { return (string)this["GoogleApiURI"]; }
            set { this["GoogleApiURI"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("https://login.live.com/oauth20_authorize.srf")]
        public string LiveConnectAuthorizeURI
        {
            get { return (string)this["LiveConnectAuthorizeURI"]; }
            set { this["LiveConnectAuthorizeURI"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("https://login.live.com/oauth20_token.srf")]
        public string LiveConnectTokenURI
        {
            get { return (string)this["LiveConnectTokenURI"]; }
            set { this["LiveConnectTokenURI"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("https://apis.live.net/v5.0/")]
        public string LiveConnectApiURI
        {
            get { return (string)this["LiveConnectApiURI"]; }
            set { this["LiveConnectApiURI"] = value; }
        }

        /// <summary>
        /// Address of the update server, ending in '/': app_version.xml there names the latest version
        /// and its file under files/. A run can point it at a local folder (README: stubs/UpdateServer).
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("http://www.updates.example/")]
        public string UpdateURI
        {
            // As a user-scoped setting, a saved value here replaces the default for this user
            // only.
            get { return (string)this["UpdateURI"]; }
            set { this["UpdateURI"] = value; }
        }
    }
}
