using VelraTro.DataAccess;
using MongoDB.Driver;
using System.Threading;
using System.Threading.Tasks;

namespace VelraTro.MongoDB.Core
{
    /// <summary>
    /// Scoped wrapper around one client session. It opens a transaction on construction and, on
    /// Dispose, commits or rolls back depending on the recorded data access error.
    /// </summary>
    public interface IClientSessionHandleWrapper
    {
        /// <summary>
        /// 客户端
        /// </summary>
        IMongoClient Client { get; }

        /// <summary>
        /// 配置URL
        /// </summary>
        MongoUrl Url { get; }

        /// <summary>
        /// 数据库名
        /// </summary>
        string DatabaseName { get; }

        /// <summary>
        /// 会话
        /// </summary>
        IClientSessionHandle Session { get; }

        /// <summary>
        /// 异步提交事务
        /// </summary>
        Task CommitAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// 提交事务
        /// </summary>
        void Commit(CancellationToken cancellationToken = default);

        /// <summary>
        /// 异步回滚事务
        /// </summary>
        Task RollBackAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// 回滚事务
        /// </summary>
        void RollBack(CancellationToken cancellationToken = default);

        /// <summary>
        /// 事务是否完成
        /// </summary>
        bool IsTransactionCompleted { get; }

        /// <summary>
        /// Completes the transaction, then ends the session; after this call commit and rollback no
        /// longer do anything.
        /// </summary>
        void Dispose();
    }
}
