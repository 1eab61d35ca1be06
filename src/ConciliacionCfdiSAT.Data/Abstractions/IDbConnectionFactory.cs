/*
 * Contract for handing out unopened ADO.NET connections to repositories.
 */
using System.Data.Common;

namespace ConciliacionCfdiSAT.Data.Abstractions
{
    public interface IDbConnectionFactory
    {
        DbConnection CreateConnection();
    }
}
