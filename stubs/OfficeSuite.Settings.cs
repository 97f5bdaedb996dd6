// Stand-in for the maker's shared settings store: one JSON file holding category -> key -> value.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using QuareFen.Configuration.LocalStorageSettings;
using QuareFen.LocalStorage;
using SettingsBase = QuareFen.Configuration.LocalStorageSettings.Settings;

namespace OfficeSuite.Settings
{
    public interface ISharedSettingsRepository : ISettingsRepository
    {
    }

    /// <summary>
    /// Store merges the settings into the file as it is on disk, writes it and tells the category's
    /// subscribers which key names changed; every call holds one lock.
    /// </summary>
    public sealed class SharedSettingsFileRepository : ISharedSettingsRepository
    {
        private readonly string fileName;
        private readonly object sync = new object();
        private readonly List<Subscription> subscriptions = new List<Subscription>();
        private Dictionary<string, Dictionary<string, JsonElement>> data;

        public SharedSettingsFileRepository(string fileName)
        {
            this.fileName = fileName;
        }

        public T Load<T>(ISettingsFactory<T> factory) where T : ISettings
        {
            return Load(factory, DataLoadingMode.Cached);
        }

        public T Load<T>(ISettingsFactory<T> factory, DataLoadingMode dataLoadingMode) where T : ISettings
        {
            lock (this.sync)
            {
                if (this.data == null || dataLoadingMode == DataLoadingMode.Reload)
                {
                    this.data = ReadFile();
                }

                var settings = factory.CreateSettings();
                var target = (SettingsBase)(ISettings)settings;
                foreach (var key in target.Keys)
                {
                    if (this.data.TryGetValue(key.Category, out var category) && category.TryGetValue(key.Name, out var value))
                    {
                        target.Values[key] = value;
                    }
                }

                return settings;
            }
        }

        public void Store<T>(T settings, ISettingsFactory<T> factory) where T : ISettings
        {
            var changed = new List<Key>();
            List<Subscription> subscribers;
            lock (this.sync)
            {
                this.data = ReadFile();
                foreach (var (key, value) in ((SettingsBase)(ISettings)settings).Values)
                {
                    if (!this.data.TryGetValue(key.Category, out var category))
                    {
                        category = this.data[key.Category] = new Dictionary<string, JsonElement>();
                    }

                    if (!category.TryGetValue(key.Name, out var old) || old.GetRawText() != value.GetRawText())
                    {
                        category[key.Name] = value;
                        changed.Add(key);
                    }
                }

                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(this.fileName)));
                File.WriteAllText(this.fileName, JsonSerializer.Serialize(this.data));
                subscribers = this.subscriptions.ToList();
            }

            foreach (var subscriber in subscribers)
            {
                var names = changed.Where(key => key.Category == subscriber.Category).Select(key => key.Name).ToList();
                if (names.Count == 0)
                {
                    continue;
                }

                if (subscriber.Context == null)
                {
                    subscriber.Action(names);
                }
                else
                {
                    subscriber.Context.Post(_ => subscriber.Action(names), null);
                }
            }
        }

        public void LoadAndStore<T>(Action<T> action, ISettingsFactory<T> factory) where T : ISettings
        {
            LoadAndStore(action, factory, DataLoadingMode.Cached);
        }

        public void LoadAndStore<T>(Action<T> action, ISettingsFactory<T> factory, DataLoadingMode dataLoadingMode) where T : ISettings
        {
            var settings = Load(factory, dataLoadingMode);
            action(settings);
            Store(settings, factory);
        }

        public void LoadAndStoreAtomic<T>(Action<T> action, ISettingsFactory<T> factory) where T : ISettings
        {
            lock (this.sync)
            {
                LoadAndStore(action, factory, DataLoadingMode.Reload);
            }
        }

        public IDisposable SubscribeForValueChanges(string category, Action<IEnumerable<string>> action, SynchronizationContext synchronizationContext)
        {
            var subscription = new Subscription(this, category, action, synchronizationContext);
            lock (this.sync)
            {
                this.subscriptions.Add(subscription);
            }

            return subscription;
        }

        private Dictionary<string, Dictionary<string, JsonElement>> ReadFile()
        {
            return File.Exists(this.fileName)
                ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, JsonElement>>>(File.ReadAllText(this.fileName))
                : new Dictionary<string, Dictionary<string, JsonElement>>();
        }

        private sealed record Subscription(
            SharedSettingsFileRepository Repository,
            string Category,
            Action<IEnumerable<string>> Action,
            SynchronizationContext Context) : IDisposable
        {
            public void Dispose()
            {
                lock (this.Repository.sync)
                {
                    this.Repository.subscriptions.Remove(this);
                }
            }
        }
    }
}
