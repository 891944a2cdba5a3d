/*
 * Plain property bag for IMongoContext. One instance per scope holds the client, URL, database
 * name, session and transaction flag that ClientSessionHandleWrapper fills in.
 */
using MongoDB.Driver;

namespace VelraTro.MongoDB.Core
{
    /// <summary>
    /// 默认数据库连接信息
    /// </summary>
    internal class DefaultMongoContext : IMongoContext
    {
        public IMongoClient Client { get; set; }

        public MongoUrl Url { get; set; }

        public string DatabaseName { get; set; }

        /// <summary>
        /// 是否启用事务
        /// </summary>
        public bool IsTransaction { get; set; }

        public IClientSessionHandle Session { get; set; }
    }
}
