using Microsoft.Extensions.DependencyInjection;
using MongoStandIn;
using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using VelraTro.DataAccess;
using Xunit;

// The connection URL is cached for the whole process, so tests that change its source run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelraTro.Tests
{
    /// <summary>
    /// A caller's connection factory, answering for MongoDB only.
    /// </summary>
    internal class Factory(string connectionString) : IDbConnectionFactory
    {
        public ConnectionStringSettings GetConnection(string providerName) =>
            connectionString != null && providerName == "MongoDB.Driver.MongoClient"
                ? new ConnectionStringSettings("factory", connectionString, providerName)
                : null;
    }

    internal static class Setup
    {
        /// <summary>
        /// One MongoDB stand-in for the whole run, on a free port.
        /// </summary>
        internal static readonly MongoStandInServer Server = new(0);

        internal static string StandInUrl => $"mongodb://127.0.0.1:{Server.Port}/test";

        /// <summary>
        /// Writes the given connectionStrings entries into the test host's configuration file,
        /// clears the cached URL, and builds the container as a caller would.
        /// </summary>
        internal static ServiceProvider Build(IDbConnectionFactory factory, string entries = "", Action<IServiceCollection> before = null)
        {
            var path = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath;
            File.WriteAllText(path, $"<configuration><connectionStrings>{entries}</connectionStrings></configuration>");
            ConfigurationManager.RefreshSection("connectionStrings");
            typeof(ConnectionException).Assembly.GetType("System.IServiceProviderExtensions")
                .GetField("_url", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

            var services = new ServiceCollection();
            services.AddLogging();
            if (factory != null)
                services.AddSingleton(factory);
            before?.Invoke(services);
            return services.AddMongoClientFactory().BuildServiceProvider();
        }
    }
}
