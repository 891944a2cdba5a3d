using System.Configuration;

namespace VelraTro.DataAccess
{
    /// <summary>
    /// 数据库连接工厂, registered by the library's caller; its connection takes precedence over the
    /// configuration file.
    /// </summary>
    public interface IDbConnectionFactory
    {
        /// <summary>
        /// Returns the connection for the given provider name, or null when there is none.
        /// </summary>
        ConnectionStringSettings GetConnection(string providerName);
    }
}
