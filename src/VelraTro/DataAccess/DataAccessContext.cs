using System;

namespace VelraTro.DataAccess
{
    /// <summary>
    /// 默认数据访问上下文
    /// </summary>
    internal class DataAccessContext : IDataAccessContext
    {
        /// <summary>
        /// Set by code in the scope; read by ClientSessionHandleWrapper when the scope ends.
        /// </summary>
        public Exception Exception { get; set; }
    }
}
