using System;

namespace VelraTro.DataAccess
{
    /// <summary>
    /// Per-scope data access state: the error recorded for the current scope.
    /// </summary>
    public interface IDataAccessContext
    {
        /// <summary>
        /// 当前作用域的异常; null when no error was recorded.
        /// </summary>
        Exception Exception { get; set; }
    }
}
