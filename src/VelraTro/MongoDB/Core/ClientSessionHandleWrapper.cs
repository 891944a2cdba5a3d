/*
 * Ties one MongoDB session and transaction to the lifetime of its owner. Construction copies the
 * client, URL and database name into the shared IMongoContext, starts a session, places it on the
 * context and starts a transaction. Commit and RollBack end that transaction at most once, guarded
 * by the completed and disposed flags. Dispose chooses the outcome from IDataAccessContext,
 * commits or rolls back, then disposes the session and clears it from the context.
 */
using VelraTro.DataAccess;
using Microsoft.Extensions.Logging;
using MongoDB.Driver;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace VelraTro.MongoDB.Core
{
    /// <summary>
    /// 会话处理
    /// </summary>
    public class ClientSessionHandleWrapper : IClientSessionHandleWrapper, IDisposable
    {
        private readonly ILogger _logger;

        private readonly IMongoClient _client;
        private readonly IClientSessionHandle _session;

        private readonly IServiceProvider _provider;
        private readonly IMongoContext _context;

        private readonly IDataAccessContext _dataAccessContext;

        /// <summary>
        /// Set only after a commit or abort succeeds; once it is true, every later Commit or
        /// RollBack does nothing.
        /// </summary>
        private bool _isTransactionCompleted = false;
        private bool _isDisposed = false;

        public ClientSessionHandleWrapper(ILogger<ClientSessionHandleWrapper> logger, IMongoClientWrapper clientWrapper, IMongoContext context, IDataAccessContext dataAccessContext)
        {
            _logger = logger;
            _dataAccessContext = dataAccessContext;
            _context = context;

            //获取客户端对象
            _client = clientWrapper.Client;
            // Filling the shared context lets code that holds only IMongoContext reach the same
            // client and session as this wrapper.
            _context.Client = _client;
            _context.Url = clientWrapper.Url;
            _context.DatabaseName = clientWrapper.DatabaseName;

            //启动会话
            _session = _client.StartSession();
            _context.Session = _session;
            _session.StartTransaction();

            //开启事务
            _isDisposed = false;
            // Set before any commit or rollback, so the context reports an active transaction from
            // construction on.
            _context.IsTransaction = true;
        }

        /// <summary>
        /// 配置URL
        /// </summary>
        public MongoUrl Url => _context.Url;

        /// <summary>
        /// 数据库名称
        /// </summary>
        public string DatabaseName => _context.DatabaseName;

        /// <summary>
        /// 客户端
        /// </summary>
        public IMongoClient Client => _client;

        /// <summary>
        /// 会话
        /// </summary>
        public IClientSessionHandle Session => _session;

        /// <summary>
        /// 提交事务
        /// </summary>
        public async Task CommitAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                // Does nothing when disposed, already completed, or when the session is no longer
                // in a transaction.
                if (!_isDisposed && !_isTransactionCompleted)
                {
                    if (_session != null && _session.IsInTransaction)
                    {
                        // Failures are logged and thrown; the completed flag stays false so a
                        // later commit or rollback may still run.
                        await _session.CommitTransactionAsync(cancellationToken);
                        _isTransactionCompleted = true;
                    }
                }
            }
            catch (Exception ex)
            {
                //使用日志组件写入日志
                _logger.LogError(ex, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// 提交事务
        /// </summary>
        public void Commit(CancellationToken cancellationToken = default)
        {
            try
            {
                if (!_isDisposed && !_isTransactionCompleted)
                {
                    if (_session != null && _session.IsInTransaction)
                    {
                        // Follows the same rules as CommitAsync, but blocks on the driver call.
                        _session.CommitTransaction(cancellationToken);
                        _isTransactionCompleted = true;
                    }
                }
            }
            catch (Exception ex)
            {
                //使用日志组件写入日志
                _logger.LogError(ex, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// 事务回滚
        /// </summary>
        public async Task RollBackAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                if (!_isDisposed && !_isTransactionCompleted)
                {
                    if (_session != null && _session.IsInTransaction)
                    {
                        // Unlike commit, an abort failure is only logged and not rethrown, so the
                        // caller continues and the completed flag stays false.
                        await _session.AbortTransactionAsync(cancellationToken);
                        _isTransactionCompleted = true;
                        // Commit leaves IsTransaction true; only abort and Dispose clear it.
                        _context.IsTransaction = false;
                    }
                }
            }
            catch (Exception ex)
            {
                //使用日志组件写入日志
                _logger.LogError(ex, ex.Message);
            }
        }

        /// <summary>
        /// 事务回滚
        /// </summary>
        public void RollBack(CancellationToken cancellationToken = default)
        {
            try
            {
                if (!_isDisposed && !_isTransactionCompleted)
                {
                    // Reads the session from the shared context rather than from the field. Both
                    // refer to the same session unless something else has replaced the context's
                    // value.
                    if (_context.Session != null && _context.Session.IsInTransaction)
                    {
                        _session.AbortTransaction(cancellationToken);
                        _isTransactionCompleted = true;
                        _context.IsTransaction = false;
                    }
                }
            }
            catch (Exception ex)
            {
                //使用日志组件写入日志
                _logger.LogError(ex, ex.Message);
            }
        }


        public void Dispose()
        {
            try
            {
                if (!_isDisposed)
                {
                    try
                    {
                        // A null data access context also leads to rollback. A
                        // NotRollBackException counts as success, so the work is committed despite
                        // the error. For example, an unset Exception commits, and any other
                        // exception type rolls back.
                        if (_dataAccessContext != null && (_dataAccessContext.Exception == null || _dataAccessContext.Exception is NotRollBackException))
                            Commit();
                        else
                            RollBack();
                    }
                    finally
                    {
                        // The disposed flag is set only when a session exists; the session is
                        // released even when the commit fails, and that failure is then thrown.
                        if (_session != null)
                        {
                            _session.Dispose();
                            _context.IsTransaction = false;
                            _isDisposed = true;
                            // Clearing the session on the shared context stops other readers of
                            // the context from using a disposed session.
                            _context.Session = null;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                //使用日志组件写入日志
                _logger.LogError(ex, ex.Message);
                // A commit failure during disposal was already logged inside Commit, so it is
                // logged a second time here before it propagates.
                throw;
            }
        }

        /// <summary>
        /// 事务处理是否完成
        /// </summary>
        public bool IsTransactionCompleted => _isTransactionCompleted;
    }
}
