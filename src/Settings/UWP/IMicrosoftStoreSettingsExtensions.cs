/*
 * Typed extension methods over ISettingsRepository for the "IMicrosoftStoreSettings" category,
 * which holds a refresh timestamp and three string values. Every read and write hands the
 * repository one shared factory that creates the nested settings implementation. That
 * implementation maps each property name to a Key in the category, using key names equal to the
 * property names. It declares no defaults, so each unset value reads as default(T). Change
 * notifications keep only the key names this category declares and pass them on as property names.
 */
using QuareFen.Configuration.LocalStorageSettings;
using QuareFen.LocalStorage;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace MiraLor.Settings.UWP
{
    public static class IMicrosoftStoreSettingsExtensions
    {
        #region Fields

        /// <summary>
        /// A single stateless factory shared by all calls; it only creates new
        /// IMicrosoftStoreSettingsImpl instances.
        /// </summary>
        private static ISettingsFactory<IMicrosoftStoreSettings> settingsFactory = new IMicrosoftStoreSettingsFactoryImpl();

        #endregion

        /// <summary>
        /// Uses an "as" cast, so the result is null rather than an exception if the loaded object
        /// is not a T.
        /// </summary>
        public static T Read<T>(this ISettingsRepository repository) where T : class, IMicrosoftStoreSettings
        {
            var settings = repository.Load(settingsFactory);
            
            return settings as T;
        }

        /// <summary>
        /// Same as the plain Read, but passes the caller's loading mode to the repository.
        /// </summary>
        public static T Read<T>(this ISettingsRepository repository, DataLoadingMode dataLoadingMode) where T : class, IMicrosoftStoreSettings
        {
            var settings = repository.Load(settingsFactory, dataLoadingMode);
            
            return settings as T;
        }

        #region Observing

        /// <summary>
        /// Returns the repository's subscription handle. The default null context is forwarded
        /// unchanged to SubscribeForValueChanges.
        /// </summary>
        public static System.IDisposable SubscribeForNotifications<T>(this ISettingsRepository repository, System.Action<IEnumerable<string>> action, SynchronizationContext observeOnSynchronizationContext = default) where T : class, IMicrosoftStoreSettings
        {
            return repository.SubscribeForValueChanges(IMicrosoftStoreSettingsImpl.CategoryName, changedKeyNames =>
            {
                // Example: changed keys ["StoredPurchases", "Other"] become ["StoredPurchases"]
                // and the action runs. Changed keys ["Other"] produce an empty list and the action
                // is not called.
                var relevantChangedProperties = changedKeyNames.Where(IMicrosoftStoreSettingsImpl.DeclaresKey).Select(IMicrosoftStoreSettingsImpl.GetPropertyName).ToList();
                if (relevantChangedProperties.Count > 0)
                {
                    action(relevantChangedProperties);
                }
            }, observeOnSynchronizationContext);
        }

        #endregion

        #region Writing


        /// <summary>
        /// Stores the given object as it is, using the shared factory.
        /// </summary>
        public static void Write(this ISettingsRepository repository, IMicrosoftStoreSettings settings)
        {
            repository.Store(settings, settingsFactory);
        }

        /// <summary>
        /// Passes the action, the factory and the caller's loading mode to LoadAndStore.
        /// </summary>
        public static void Write(this ISettingsRepository repository, System.Action<IMicrosoftStoreSettings> action, DataLoadingMode dataLoadingMode)
        {
            repository.LoadAndStore(action, settingsFactory, dataLoadingMode);
        }

        public static void Write(this ISettingsRepository repository, System.Action<IMicrosoftStoreSettings> action)
        {
            repository.LoadAndStore(action, settingsFactory);
        }

        /// <summary>
        /// Goes through LoadAndStoreAtomic instead of LoadAndStore, with the same action and
        /// factory.
        /// </summary>
        public static void ReadWriteAtomic(this ISettingsRepository repository, System.Action<IMicrosoftStoreSettings> action)
        {
            repository.LoadAndStoreAtomic(action, settingsFactory);
        }


        #endregion

        #region Nested types

        private class IMicrosoftStoreSettingsFactoryImpl : ISettingsFactory<IMicrosoftStoreSettings>
        {
            public IMicrosoftStoreSettings CreateSettings()
            {
                return new IMicrosoftStoreSettingsImpl();
            }
        }

        private class IMicrosoftStoreSettingsImpl : QuareFen.Configuration.LocalStorageSettings.Settings, IMicrosoftStoreSettings, ISettings
        {
            /// <summary>
            /// Assigned in the static constructor before any key is built. It is also the category
            /// passed to SubscribeForValueChanges.
            /// </summary>
            public static string CategoryName;
            /// <summary>
            /// Left empty, so GetDefaultValue falls back to default(T): DateTime.MinValue for
            /// LastFeaturesRefreshUtc and null for the string properties.
            /// </summary>
            private static Dictionary<string, object> defaultValues;
            private static Dictionary<string, Key> propertyNameToKey;
            private static Dictionary<string, string> keyNameToPropertyName;

            static IMicrosoftStoreSettingsImpl()
            {
                CategoryName = "IMicrosoftStoreSettings";
                defaultValues = new Dictionary<string, object>();
                // Key names equal property names, so this map is an identity lookup. Both
                // dictionaries must list the same four names, or GetPropertyName or GetKey will
                // throw for the missing one.
                keyNameToPropertyName = new Dictionary<string, string>
                {
                    { "LastFeaturesRefreshUtc", "LastFeaturesRefreshUtc" },
                    { "OccupiedPurchasesForAnonymous", "OccupiedPurchasesForAnonymous" },
                    { "OccupiedPurchasesForAccounts", "OccupiedPurchasesForAccounts" },
                    { "StoredPurchases", "StoredPurchases" }
                };
                // CreateNewKey reads CategoryName, which is why CategoryName is assigned first in
                // this constructor.
                propertyNameToKey = new Dictionary<string, Key>
                {
                    { "LastFeaturesRefreshUtc", CreateNewKey("LastFeaturesRefreshUtc") },
                    { "OccupiedPurchasesForAnonymous", CreateNewKey("OccupiedPurchasesForAnonymous") },
                    { "OccupiedPurchasesForAccounts", CreateNewKey("OccupiedPurchasesForAccounts") },
                    { "StoredPurchases", CreateNewKey("StoredPurchases") }
                };
            }

            /// <summary>
            /// Every key carries this class's category name, so all four values live in the same
            /// category.
            /// </summary>
            private static Key CreateNewKey(string name)
            {
                return new Key(name, CategoryName);
            }

            public System.DateTime LastFeaturesRefreshUtc
            {
                get { return GetProperty<System.DateTime>("LastFeaturesRefreshUtc"); }
                set { SetProperty(value, "LastFeaturesRefreshUtc"); }
            }

            public string OccupiedPurchasesForAnonymous
            {
                get { return GetProperty<string>("OccupiedPurchasesForAnonymous"); }
                set { SetProperty(value, "OccupiedPurchasesForAnonymous"); }
            }

            public string OccupiedPurchasesForAccounts
            {
                get { return GetProperty<string>("OccupiedPurchasesForAccounts"); }
                set { SetProperty(value, "OccupiedPurchasesForAccounts"); }
            }

            public string StoredPurchases
            {
                get { return GetProperty<string>("StoredPurchases"); }
                set { SetProperty(value, "StoredPurchases"); }
            }

            protected override T GetDefaultValue<T>(string propertyName)
            {
                if (defaultValues.TryGetValue(propertyName, out var value))
                {
                    // A stored default of the wrong type would make this cast throw
                    // InvalidCastException.
                    return (T)value;
                }

                return default(T);
            }

            protected override IReadOnlyCollection<Key> GetKeys()
            {
                return propertyNameToKey.Values;
            }

            /// <summary>
            /// Used as the filter in SubscribeForNotifications, so key names outside these four are
            /// dropped.
            /// </summary>
            public static bool DeclaresKey(string keyName)
            {
                return keyNameToPropertyName.ContainsKey(keyName);
            }

            /// <summary>
            /// The indexer throws KeyNotFoundException for an undeclared name, so callers check
            /// DeclaresKey first, as the notification filter does.
            /// </summary>
            public static string GetPropertyName(string keyName)
            {
                return keyNameToPropertyName[keyName];
            }

            protected override Key GetKey(string propertyName)
            {
                // An unknown property name throws KeyNotFoundException; only the four declared
                // properties call GetProperty and SetProperty.
                return propertyNameToKey[propertyName];
            }
        }

        #endregion
    }
}
