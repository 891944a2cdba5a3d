using MongoDB.Driver;
using System;

namespace VelraTro.MongoDB.Core
{
    /// <summary>
    /// 客户端包装
    /// </summary>
    public interface IMongoClientWrapper : IDisposable
    {
        /// <summary>
        /// MongoDB 客户端
        /// </summary>
        IMongoClient Client { get; }

        /// <summary>
        /// MongoDB 连接信息
        /// </summary>
        MongoUrl Url { get; }

        /// <summary>
        /// 数据库名称
        /// </summary>
        string DatabaseName { get; }
    }
}
