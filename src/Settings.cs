/*
 * Exposes persisted application preferences as static properties backed by the Plugin.Settings
 * key-value store. Every read asks CrossSettings.Current for the matching key and returns the
 * declared default when nothing has been stored. Every write stores the value under the same key
 * at once. The class caches no values.
 */
using Plugin.Settings;
using Plugin.Settings.Abstractions;
using System;
using System.Collections.Generic;

namespace Nautilus
{
    public static class Settings
    {
        /// <summary>
        /// Resolved on every access, so each property works with whatever CrossSettings.Current is
        /// at that moment.
        /// </summary>
        private static ISettings AppSettings
        {
            get
            {
                return CrossSettings.Current;
            }
        }

        #region Setting Constants

        /// <summary>
        /// The key strings identify stored values; renaming one makes earlier values unreachable,
        /// and the property falls back to its default.
        /// </summary>
        private const String SettingsKey = "settings_key";
        private static readonly String SettingsDefault = string.Empty;

        private const string GuidKey = "lastguid";
        private static readonly Guid GuidDefault = Guid.Empty;

        private const string UserKey = "lastuser";
        /// <summary>
        /// -1 is what LastUser returns until something has been stored.
        /// </summary>
        private static readonly int UserDefault = -1;

        private const string RealTimeKey = "realtime";
        private static readonly bool RealTimeDefault = false;

        private const string LoggingKey = "logging";
        private static readonly bool LoggingDefault = false;

        private const string DemoDataKey = "demodata";
        private static readonly bool DemoDataDefault = false;

        private const string TimeframeKey = "timeframe";
        private static readonly int TimeframeDefault = 0;

        private const string GraphKey = "graph";
        private static readonly int GraphDefault = 0;

        private const string RegionKey = "region";
        private static readonly int RegionDefault = 0;
        #endregion

        /// <summary>
        /// Guid.Empty is returned until a GUID has been stored.
        /// </summary>
        public static Guid LastGuid {
            get
            {
                return AppSettings.GetValueOrDefault<Guid>(GuidKey, GuidDefault);
            }
            set {
                AppSettings.AddOrUpdateValue<Guid>(GuidKey, value);
            }
        }

        public static int LastUser
        {
            get
            {
                return AppSettings.GetValueOrDefault<int>(UserKey, UserDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue<int>(UserKey, value);
            }
        }

        public static bool RealTime
        {
            get
            {
                return AppSettings.GetValueOrDefault<bool>(RealTimeKey, RealTimeDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue<bool>(RealTimeKey, value);
            }
        }

        public static bool Logging
        {
            get
            {
                return AppSettings.GetValueOrDefault<bool>(LoggingKey, LoggingDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue<bool>(LoggingKey, value);
            }
        }

        public static bool DemoData
        {
            get
            {
                return AppSettings.GetValueOrDefault<bool>(DemoDataKey, DemoDataDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue<bool>(DemoDataKey, value);
            }
        }

        /// <summary>
        /// Timeframe, Graph and Region are stored as bare integers with no range applied here, so a
        /// read returns whatever was last written, or 0.
        /// </summary>
        public static int Timeframe
        {
            get
            {
                return AppSettings.GetValueOrDefault<int>(TimeframeKey, TimeframeDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue<int>(TimeframeKey, value);
            }
        }

        public static int Graph
        {
            get
            {
                return AppSettings.GetValueOrDefault<int>(GraphKey, GraphDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue<int>(GraphKey, value);
            }
        }

        public static int Region
        {
            get
            {
                return AppSettings.GetValueOrDefault<int>(RegionKey, RegionDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue<int>(RegionKey, value);
            }
        }

        /// <summary>
        /// Stored under "settings_key"; reads return an empty string until a value is written.
        /// </summary>
        public static string GeneralSettings
        {
            get
            {
                return AppSettings.GetValueOrDefault<string>(SettingsKey, SettingsDefault);
            }
            set
            {
                AppSettings.AddOrUpdateValue<String>(SettingsKey, value);
            }
        }
    }
}
