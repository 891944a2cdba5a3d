/*
 * Resolves the MongoDB connection URL once and keeps it in a static field, so every later call,
 * from any service provider, returns the same MongoUrl. It asks a registered IDbConnectionFactory
 * first and falls back to the application's configured connection strings. It throws when neither
 * source yields a non-blank string.
 */
using VelraTro.DataAccess;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Driver;
using System.Configuration;

namespace System
{
    internal static class IServiceProviderExtensions
    {
        /// <summary>
        /// Key passed to the connection factory, and matched without regard to case against each
        /// configured entry's provider name.
        /// </summary>
        private const string providerName = "MongoDB.Driver.MongoClient";

        private static MongoUrl _url;

        internal static MongoUrl GetMongoUrl(this IServiceProvider provider)
        {
            if (_url == null)
            {
                var factory = provider.GetService<IDbConnectionFactory>();
                ConnectionStringSettings cs = null;
                if (factory != null)
                    cs = factory.GetConnection(providerName);

                // The fallback runs when there is no factory, the factory returns null, or its
                // string is blank.
                if (cs == null || string.IsNullOrWhiteSpace(cs.ConnectionString))
                {
                    var connCollection = ConfigurationManager.ConnectionStrings;
                    var connStr = string.Empty;
                    var defConnStr = string.Empty;
                    var defConnName = string.Empty;

                    if (connCollection != null && connCollection.Count > 0)
                    {
                        // Takes the first matching entry with a non-blank string and stops, so
                        // later matches are ignored.
                        foreach (ConnectionStringSettings item in connCollection)
                        {
                            if (item.ProviderName.Equals(providerName, StringComparison.OrdinalIgnoreCase)
                                && !string.IsNullOrWhiteSpace(item.ConnectionString))
                            {
                                if (string.IsNullOrWhiteSpace(connStr)
                                    && !string.IsNullOrWhiteSpace(item.ConnectionString))
                                {
                                    connStr = item.ConnectionString;
                                    defConnStr = connStr;
                                    defConnName = item.Name;
                                    break;
                                }
                            }
                        }
                    }

                    if (string.IsNullOrWhiteSpace(defConnStr))
                        defConnStr = connStr;

                    // With no match, the name defaults to mongodbConnection and the string stays
                    // empty, which the check below turns into an exception.
                    cs = new ConnectionStringSettings(string.IsNullOrWhiteSpace(defConnName) ? "mongodbConnection" : defConnName, defConnStr, providerName);
                }

                // Nothing is cached on failure, so the next call repeats the whole lookup.
                if (cs == null || string.IsNullOrWhiteSpace(cs.ConnectionString))
                    throw new ConnectionException("未设置 MongoDB 数据库连接字符串");

                //创建 MongoUrl
                _url = new MongoUrl(cs.ConnectionString);
            }

            return _url;
        }
    }
}
