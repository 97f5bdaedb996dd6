/*
 * Binds ITagManagerSettings to a settings repository. The extension methods pass one shared
 * factory to the repository's load, store and subscribe calls. That factory creates
 * ITagManagerSettingsImpl, whose property accessors read and write through keys in the category
 * "ITagManagerSettings". LastCheckTimeUtc is the only declared value and no defaults are
 * registered, so an unset value comes back as default(DateTime). Change notifications are narrowed
 * to declared keys and turned into property names before they reach the caller.
 */
using QuareFen.Configuration.LocalStorageSettings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Key = QuareFen.LocalStorage.Key;

namespace QuareFen.TagManagerDownloader.Service.Settings
{
    public static partial class ITagManagerSettingsExtensions
    {
        private class ITagManagerSettingsFactoryImpl : ISettingsFactory<ITagManagerSettings>
        {
            public ITagManagerSettings CreateSettings()
            {
                return new ITagManagerSettingsImpl();
            }
        }

        private static ISettingsFactory<ITagManagerSettings> settingsFactory = new ITagManagerSettingsFactoryImpl();

        /// <summary>
        /// Returns null instead of throwing when the loaded object is not a T.
        /// </summary>
        public static T Read<T>(this ISettingsRepository repository) where T : class, ITagManagerSettings
        {
            return repository.Load(settingsFactory) as T;
        }

        public static T Read<T>(this ISettingsRepository repository, DataLoadingMode dataLoadingMode) where T : class, ITagManagerSettings
        {
            return repository.Load(settingsFactory, dataLoadingMode) as T;
        }

        /// <summary>
        /// Only key names this type declares are passed on, mapped to property names. The callback
        /// is skipped when a change touches none of them.
        /// </summary>
        public static IDisposable SubscribeForNotifications<T>(this ISettingsRepository repository, Action<IEnumerable<string>> action, SynchronizationContext observeOnSynchronizationContext = null) where T : class, ITagManagerSettings
        {
            return repository.SubscribeForValueChanges(ITagManagerSettingsImpl.CategoryName, changedKeyNames =>
            {
                var changedPropertyNames = changedKeyNames
                    .Where(ITagManagerSettingsImpl.DeclaresKey)
                    .Select(ITagManagerSettingsImpl.GetPropertyName)
                    .ToList();

                if (changedPropertyNames.Count > 0)
                {
                    action(changedPropertyNames);
                }
            }, observeOnSynchronizationContext);
        }

        public static void Write(this ISettingsRepository repository, ITagManagerSettings settings)
        {
            repository.Store(settings, settingsFactory);
        }

        /// <summary>
        /// Loads the current values, applies the action and stores the result. ReadWriteAtomic
        /// below calls LoadAndStoreAtomic instead.
        /// </summary>
        public static void Write(this ISettingsRepository repository, Action<ITagManagerSettings> action, DataLoadingMode dataLoadingMode)
        {
            repository.LoadAndStore(action, settingsFactory, dataLoadingMode);
        }

        public static void Write(this ISettingsRepository repository, Action<ITagManagerSettings> action)
        {
            repository.LoadAndStore(action, settingsFactory);
        }

        public static void ReadWriteAtomic(this ISettingsRepository repository, Action<ITagManagerSettings> action)
        {
            repository.LoadAndStoreAtomic(action, settingsFactory);
        }
    }
}

namespace QuareFen.TagManagerDownloader.Service.Settings
{
    [Configuration.LocalStorageSettings.GenerateSettingsRepositoryExtensionMethods("ITagManagerSettings")]
    public interface ITagManagerSettings : ISettings
    {
        DateTime LastCheckTimeUtc { get; set; } //< @@@ Line_PreserveOnUpdate @@@

    }
}

namespace QuareFen.TagManagerDownloader.Service.Settings
{
    public static partial class ITagManagerSettingsExtensions
    {
        private class ITagManagerSettingsImpl : Configuration.LocalStorageSettings.Settings, ITagManagerSettings
        {
            /// <summary>
            /// Builds a key in this type's category. The maps below use it for each declared
            /// property.
            /// </summary>
            private static Key CreateNewKey(string name)
            {
                return new Key(name, CategoryName);
            }

            public static string CategoryName = "ITagManagerSettings";

            public DateTime LastCheckTimeUtc //< @@@ Line_PreserveOnUpdate @@@
            {
                get { return GetProperty<DateTime>("LastCheckTimeUtc"); }
                set { SetProperty(value, "LastCheckTimeUtc"); }
            }

            #region map helper variables and method

            /// <summary>
            /// This map is empty, so GetDefaultValue falls through to default(T), which is
            /// DateTime.MinValue for LastCheckTimeUtc.
            /// </summary>
            private static Dictionary<string, object> defaultValues = new Dictionary<string, object>();

            #region name to key map helper

            /// <summary>
            /// Maps each property name to its storage key. GetKey and GetKeys read from it, and an
            /// unknown property name makes GetKey throw KeyNotFoundException.
            /// </summary>
            private static Dictionary<string, Key> propertyNameToKey = new Dictionary<string, Key>()
            {
                {"LastCheckTimeUtc", CreateNewKey("LastCheckTimeUtc")}, //< @@@ Line_PreserveOnUpdate @@@

            };

            /// <summary>
            /// Maps each storage key name back to its property name, which is the same string here.
            /// Change notifications use it.
            /// </summary>
            private static Dictionary<string, string> keyNameToPropertyName = new Dictionary<string, string>()
            {
                {"LastCheckTimeUtc", "LastCheckTimeUtc" }, //< @@@ Line_PreserveOnUpdate @@@

            };

            #endregion name to key map helper

            protected override T GetDefaultValue<T>(string propertyName)
            {
                if(defaultValues.TryGetValue(propertyName, out var value))
                {
                    return (T)value;
                }

                return default(T);
            }

            protected override IReadOnlyCollection<Key> GetKeys()
            {
                return propertyNameToKey.Values;
            }

            public static bool DeclaresKey(string keyName)
            {
                return keyNameToPropertyName.ContainsKey(keyName);
            }

            /// <summary>
            /// Throws KeyNotFoundException for an undeclared key, so callers filter with
            /// DeclaresKey first, as SubscribeForNotifications does.
            /// </summary>
            public static string GetPropertyName(string keyName)
            {
                return keyNameToPropertyName[keyName];
            }

            protected override Key GetKey(string propertyName)
            {
                return propertyNameToKey[propertyName];
            }

            #endregion
        }
    }
}
