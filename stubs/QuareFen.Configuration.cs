// Stand-in for the maker's QuareFen.Configuration and QuareFen.Constants libraries: the environment
// and the test configuration, filled by Program from appsettings.json.
using System;
using System.Collections.Generic;
using System.Globalization;
using QuareFen.Constants;

namespace QuareFen.Constants
{
    public enum EnvironmentType
    {
        Exp,
        Test,
        Production,
    }
}

namespace QuareFen.Configuration
{
    public interface IEnvironmentContext
    {
        EnvironmentType GetEnvironment();
    }

    public interface ITestConfiguration
    {
        bool TryReadValue<T>(string key, out T value);
    }

    public sealed class EnvironmentContext : IEnvironmentContext
    {
        private readonly EnvironmentType environment;

        public EnvironmentContext(EnvironmentType environment)
        {
            this.environment = environment;
        }

        public EnvironmentType GetEnvironment() => this.environment;
    }

    /// <summary>
    /// A key that is present is converted to T with the invariant culture; an absent key reads false.
    /// </summary>
    public sealed class TestConfiguration : ITestConfiguration
    {
        private readonly IReadOnlyDictionary<string, string> values;

        public TestConfiguration(IReadOnlyDictionary<string, string> values)
        {
            this.values = values;
        }

        public bool TryReadValue<T>(string key, out T value)
        {
            if (!this.values.TryGetValue(key, out var text))
            {
                value = default;
                return false;
            }

            value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            return true;
        }
    }
}
