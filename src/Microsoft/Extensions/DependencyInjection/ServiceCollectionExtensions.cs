/*
 * Registers the MongoDB services for dependency injection: one client wrapper and one IMongoClient
 * per container, and per scope a shared IMongoContext, a session wrapper and a data access
 * context. TryAdd keeps any earlier registration of the same service, so callers can replace these
 * types by registering first.
 */
using VelraTro.DataAccess;
using VelraTro.MongoDB.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using MongoDB.Driver;
using System;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// 添加 MongoDB 连接工厂相关依赖项
        /// </summary>
        public static IServiceCollection AddMongoClientFactory(this IServiceCollection services)
        {
            services.TryAddSingleton<IMongoClientWrapper, MongoClientWrapper>();
            services.TryAddScoped<IMongoContext, DefaultMongoContext>();
            services.TryAddScoped<IClientSessionHandleWrapper, ClientSessionHandleWrapper>();
            services.TryAddScoped<IDataAccessContext, DataAccessContext>();

            // The client is built on first resolve from the URL that GetMongoUrl caches.
            services.TryAddSingleton<IMongoClient>((provider) =>
            {
                // MongoUrl
                var mongoUrl = provider.GetMongoUrl();
                // 创建 MongoClient
                return new MongoClient(MongoClientSettings.FromUrl(mongoUrl));
            });

            return services;
        }
    }
}
