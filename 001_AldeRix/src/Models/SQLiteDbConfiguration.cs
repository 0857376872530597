using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.SQLite;

namespace AldeRix.Models
{
    /// <summary>
    /// EF6 finds this class beside the contexts. The System.Data.SQLite build that is referenced
    /// (netstandard2.0) does not give its factory through DbConnection.DbProviderFactory, so
    /// DbProviderFactories.GetFactory returns null for a SQLiteConnection and EF6 stops on the
    /// first query; the factory is named here instead.
    /// </summary>
    public class SQLiteDbConfiguration : DbConfiguration
    {
        public SQLiteDbConfiguration()
        {
            SetProviderFactoryResolver(new SQLiteProviderFactoryResolver());
        }

        private class SQLiteProviderFactoryResolver : IDbProviderFactoryResolver
        {
            public DbProviderFactory ResolveProviderFactory(DbConnection connection)
            {
                return connection is SQLiteConnection ? SQLiteFactory.Instance : DbProviderFactories.GetFactory(connection);
            }
        }
    }
}
