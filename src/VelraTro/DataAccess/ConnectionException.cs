using System;

namespace VelraTro.DataAccess
{
    /// <summary>
    /// 数据库连接异常: no connection string was found.
    /// </summary>
    public class ConnectionException : Exception
    {
        public ConnectionException(string message) : base(message)
        {
        }
    }
}
