// Stand-in for the maker's QuareFen.Configuration.LocalStorageSettings library: the settings base
// class and the repository contract that generated settings extensions call.
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using QuareFen.LocalStorage;

namespace QuareFen.Configuration.LocalStorageSettings
{
    public interface ISettings
    {
    }

    public interface ISettingsFactory<out T> where T : ISettings
    {
        T CreateSettings();
    }

    /// <summary>
    /// Cached serves what the repository last read or stored; Reload reads the file again.
    /// </summary>
    public enum DataLoadingMode
    {
        Cached,
        Reload,
    }

    [AttributeUsage(AttributeTargets.Interface)]
    public sealed class GenerateSettingsRepositoryExtensionMethodsAttribute : Attribute
    {
        public GenerateSettingsRepositoryExtensionMethodsAttribute(string settingsName)
        {
        }
    }

    /// <summary>
    /// Holds each property's value as JSON under its key; a property never set reads its default.
    /// </summary>
    public abstract class Settings : ISettings
    {
        internal Dictionary<Key, JsonElement> Values { get; } = new Dictionary<Key, JsonElement>();

        internal IReadOnlyCollection<Key> Keys => GetKeys();

        protected T GetProperty<T>(string propertyName)
        {
            return this.Values.TryGetValue(GetKey(propertyName), out var value)
                ? value.Deserialize<T>()
                : GetDefaultValue<T>(propertyName);
        }

        protected void SetProperty<T>(T value, string propertyName)
        {
            this.Values[GetKey(propertyName)] = JsonSerializer.SerializeToElement(value);
        }

        protected abstract T GetDefaultValue<T>(string propertyName);

        protected abstract IReadOnlyCollection<Key> GetKeys();

        protected abstract Key GetKey(string propertyName);
    }

    public interface ISettingsRepository
    {
        T Load<T>(ISettingsFactory<T> factory) where T : ISettings;

        T Load<T>(ISettingsFactory<T> factory, DataLoadingMode dataLoadingMode) where T : ISettings;

        void Store<T>(T settings, ISettingsFactory<T> factory) where T : ISettings;

        void LoadAndStore<T>(Action<T> action, ISettingsFactory<T> factory) where T : ISettings;

        void LoadAndStore<T>(Action<T> action, ISettingsFactory<T> factory, DataLoadingMode dataLoadingMode) where T : ISettings;

        void LoadAndStoreAtomic<T>(Action<T> action, ISettingsFactory<T> factory) where T : ISettings;

        IDisposable SubscribeForValueChanges(string category, Action<IEnumerable<string>> action, SynchronizationContext synchronizationContext);
    }
}
