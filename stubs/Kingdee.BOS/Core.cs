// Stand-in for the Kingdee K3 Cloud BOS platform: context, SQL parameters, resources and the
// business exception, as far as the rebate plug-ins use them.
using System;
using System.Data;
using Microsoft.Data.Sqlite;

namespace Kingdee.BOS
{
    public enum DatabaseType { MS_SQL_Server, Oracle }

    public enum KDDbType { String, Int64, Int32, Decimal, DateTime, AnyType, udt_inttable, udt_varchartable }

    public class OrganizationInfo
    {
        public long ID { get; set; }
    }

    public class UserLocale
    {
        public int LCID { get; set; } = 2052;
    }

    /// <summary>The session: user, locale, organisation and the database it works on.</summary>
    public class Context : IDisposable
    {
        public long UserId { get; set; } = 1;
        public UserLocale UserLocale { get; } = new UserLocale();
        public OrganizationInfo CurrentOrganizationInfo { get; set; } = new OrganizationInfo { ID = 1 };
        public DatabaseType DatabaseType { get; set; } = DatabaseType.MS_SQL_Server;
        /// <summary>The SQLite file of the stand-in database.</summary>
        public string DatabasePath { get; set; }

        private SqliteConnection connection;
        internal SqliteConnection Connection
        {
            get
            {
                if (connection == null)
                {
                    connection = new SqliteConnection("Data Source=" + DatabasePath + ";Pooling=False");
                    connection.Open();
                    App.Data.Database.Publish(this);
                }
                return connection;
            }
        }

        public void Dispose()
        {
            connection?.Dispose();
            connection = null;
        }
    }

    public class SqlParam
    {
        public SqlParam(string name, KDDbType type, object value) { Name = name; Value = value; }
        public SqlParam(string name, DbType type, object value) { Name = name; Value = value; }
        public string Name { get; }
        public object Value { get; }
    }

    public class LocaleValue
    {
        private readonly string value;
        public LocaleValue(string value, int lcid = 2052) { this.value = value; }
        public override string ToString() => value;
        public static implicit operator string(LocaleValue v) => v?.value;
    }

    /// <summary>The host's business exception: its message is shown and the action stops.</summary>
    public class KDBusinessException : Exception
    {
        public KDBusinessException(string code, string message) : base(message) { }
    }
}

namespace Kingdee.BOS.Resource
{
    public enum SubSystemType { SCM, LSSCM }

    public static class ResManager
    {
        public static string LoadKDString(string text, string id, SubSystemType subSystem, params object[] args) => text;
    }
}

// Namespaces the plug-ins import without naming a type of them.
namespace Kingdee.BOS.Core.ImportExport { internal static class Imported { } }
namespace Kingdee.BOS.Core.ImportAndExport.PlugIn { internal static class Imported { } }
namespace Kingdee.BOS.Log { internal static class Imported { } }
namespace Kingdee.BOS.Util { internal static class Imported { } }
