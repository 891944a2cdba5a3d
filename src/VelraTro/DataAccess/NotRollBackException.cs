using System;

namespace VelraTro.DataAccess
{
    /// <summary>
    /// 不回滚的异常: recorded in IDataAccessContext.Exception, it still lets the transaction commit.
    /// </summary>
    public class NotRollBackException : Exception
    {
        public NotRollBackException(string message) : base(message)
        {
        }
    }
}
