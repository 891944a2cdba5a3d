/*
 * Checks where AddMongoClientFactory takes its connection string and what it registers. A caller's
 * IDbConnectionFactory wins when it returns a non-blank string. Otherwise the first
 * configuration-file entry is used whose provider name matches MongoDB.Driver.MongoClient,
 * ignoring case, and whose string is not blank. With neither, resolving the wrapper throws
 * ConnectionException. Every test builds its container through Setup.Build, which first rewrites
 * the configuration file.
 */
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Driver;
using VelraTro.DataAccess;
using VelraTro.MongoDB.Core;
using Xunit;

namespace VelraTro.Tests
{
    /// <summary>
    /// Where the connection comes from, and what the container holds.
    /// </summary>
    public class ConnectionTests
    {
        // Another provider, a blank MongoDB entry, then two matches of which only the first counts.
        private const string File =
            "<add name='sql' connectionString='mongodb://127.0.0.1/sql' providerName='System.Data.SqlClient' />" +
            "<add name='blank' connectionString=' ' providerName='MongoDB.Driver.MongoClient' />" +
            "<add name='mongo' connectionString='mongodb://127.0.0.1/fromfile' providerName='mongodb.driver.mongoclient' />" +
            "<add name='later' connectionString='mongodb://127.0.0.1/later' providerName='MongoDB.Driver.MongoClient' />";

        private static string DatabaseName(ServiceProvider provider) =>
            provider.GetRequiredService<IMongoClientWrapper>().DatabaseName;

        [Fact]
        public void File_FirstMongoEntryWithConnectionStringIsUsed()
        {
            using var provider = Setup.Build(null, File);

            // The sql entry has another provider and blank holds only a space, so mongo, despite
            // its lowercase provider name, is the first that counts and later is never reached;
            // the database name is the URL's path.
            Assert.Equal("fromfile", DatabaseName(provider));
        }

        [Fact]
        public void Factory_TakesPrecedenceOverFile()
        {
            using var provider = Setup.Build(new Factory("mongodb://127.0.0.1/fromfactory"), File);

            Assert.Equal("fromfactory", DatabaseName(provider));
        }

        [Theory]
        [InlineData(null)]
        [InlineData(" ")]
        public void Factory_WithoutConnectionString_FallsThroughToFile(string connectionString)
        {
            // Null makes the factory return no settings, while a space returns settings with a
            // blank string; both fall back to the file.
            using var provider = Setup.Build(new Factory(connectionString), File);

            Assert.Equal("fromfile", DatabaseName(provider));
        }

        [Fact]
        public void NoConnectionStringAnywhere_Throws()
        {
            // Cutting the file before the mongo entry leaves only sql and blank, so neither source
            // gives a usable string.
            using var provider = Setup.Build(new Factory(null), File.Substring(0, File.IndexOf("<add name='mongo'")));

            // Building the container succeeds; the error comes only when the wrapper is resolved.
            Assert.Throws<ConnectionException>(() => provider.GetRequiredService<IMongoClientWrapper>());
        }

        [Fact]
        public void ClientWrapper_GivesSharedClientUrlAndDatabaseName()
        {
            using var provider = Setup.Build(new Factory("mongodb://127.0.0.1:27999/shop"));
            var wrapper = provider.GetRequiredService<IMongoClientWrapper>();

            Assert.Same(provider.GetRequiredService<IMongoClient>(), wrapper.Client);
            Assert.Equal("mongodb://127.0.0.1:27999/shop", wrapper.Url.ToString());
            Assert.Equal("shop", wrapper.DatabaseName);
        }

        [Fact]
        public void AddMongoClientFactory_RegistersLifetimesAndKeepsEarlierRegistrations()
        {
            var client = new MongoClient(Setup.StandInUrl);
            // An IMongoClient registered before AddMongoClientFactory is kept, and the wrapper
            // hands out that same instance.
            using var provider = Setup.Build(new Factory(Setup.StandInUrl), before: s => s.AddSingleton<IMongoClient>(client));
            using var first = provider.CreateScope();
            using var second = provider.CreateScope();

            Assert.Same(client, first.ServiceProvider.GetRequiredService<IMongoClientWrapper>().Client);
            Assert.Same(first.ServiceProvider.GetRequiredService<IMongoClientWrapper>(), second.ServiceProvider.GetRequiredService<IMongoClientWrapper>());
            foreach (var type in new[] { typeof(IMongoContext), typeof(IDataAccessContext), typeof(IClientSessionHandleWrapper) })
            {
                // Each of the three is one instance within a scope and a different one in another
                // scope.
                Assert.Same(first.ServiceProvider.GetRequiredService(type), first.ServiceProvider.GetRequiredService(type));
                Assert.NotSame(first.ServiceProvider.GetRequiredService(type), second.ServiceProvider.GetRequiredService(type));
            }
        }
    }
}
