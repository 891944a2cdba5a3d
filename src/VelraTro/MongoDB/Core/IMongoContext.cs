using MongoDB.Driver;

namespace VelraTro.MongoDB.Core
{
    /// <summary>
    /// Per-scope state shared between the session wrapper and data access code in the same scope.
    /// </summary>
    public interface IMongoContext
    {
        /// <summary>
        /// MongoDB 客户端
        /// </summary>
        IMongoClient Client { get; set; }

        /// <summary>
        /// MongoDB 连接信息
        /// </summary>
        MongoUrl Url { get; set; }

        /// <summary>
        /// 数据库名称
        /// </summary>
        string DatabaseName { get; set; }

        /// <summary>
        /// 是否启用事务
        /// </summary>
        bool IsTransaction { get; set; }

        /// <summary>
        /// Null before the session wrapper is created and again after it is disposed.
        /// </summary>
        IClientSessionHandle Session { get; set; }
    }
}
