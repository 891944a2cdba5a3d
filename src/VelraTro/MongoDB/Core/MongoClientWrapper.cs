/*
 * Pairs the singleton IMongoClient with the cached connection URL, and derives the database name
 * from that URL.
 */
using Microsoft.Extensions.Logging;
using MongoDB.Driver;
using System;

namespace VelraTro.MongoDB.Core
{

    /// <summary>
    /// 客户端包装类
    /// </summary>
    public class MongoClientWrapper : IMongoClientWrapper
    {
        private readonly ILogger _logger;
        private readonly IServiceProvider _provider;
        private readonly MongoUrl _url;

        private IMongoClient _client;

        public MongoClientWrapper(ILogger<MongoClientWrapper> logger, IMongoClient client, IServiceProvider provider)
        {
            _logger = logger;
            _provider = provider;
            _client = client;

            // Uses the same static cache as the IMongoClient registration, so the URL and the
            // client come from one connection string.
            _url = provider.GetMongoUrl();
        }

        /// <summary>
        /// MongoDB 连接信息
        /// </summary>
        public MongoUrl Url => _url;

        /// <summary>
        /// 数据库名称
        /// </summary>
        public string DatabaseName => Url.DatabaseName;

        /// <summary>
        /// MongoDB 客户端
        /// </summary>
        public IMongoClient Client => _client;

        /// <summary>
        /// Dispose only drops the reference, after which Client returns null; the shared client
        /// object itself is not disposed here.
        /// </summary>
        public void Dispose()
        {
            _client = null;
        }
    }
}
