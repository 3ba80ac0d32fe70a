using System;
using System.Data.Odbc;
using System.IO;
using DbProvider;
using LPRService;
using NLog;
using Ralsavel.Internal.LibCommon;

/// <summary>
/// The service's database dispatcher: "sqlite" databases are files under the vendor data folder opened through the
/// SQLite3 ODBC driver, every other driver goes through ODBC as AppConfig builds the connection. The first connection
/// of a database brings it to its top version.
/// </summary>
public class LocalDispatcher : DatabaseDispatcher
{
    private static readonly Logger log = LogManager.GetCurrentClassLogger();

    /// <summary>What a dispatched action gets: a command on the connection.</summary>
    public class VendorCommand
    {
        public PSql cmd { get; set; }
    }

    public void Dispatch(DbConfig cf, Action<VendorCommand> a)
    {
        // Each PSql the connection hands out is wrapped in a VendorCommand for the action.
        Dispatch(cf, (DbConnection dbc) => dbc.QueryEx(p => a(new VendorCommand { cmd = p })));
    }

    public static string SqliteFile(DbConfig cf)
    {
        // A blank Database falls back to the config name with spaces turned into underscores, e.g.
        // "Tag cache" becomes VendorDataPath/Tag_cache.db; a rooted Database is used as is, with
        // no ".db" added.
        var name = string.IsNullOrWhiteSpace(cf.Database) ? cf.Name.Replace(' ', '_') : cf.Database;
        return Path.IsPathRooted(name) ? name : Path.Combine(ProductInfo.VendorDataPath, name + ".db");
    }

    protected override DbConnection CreateConnection(DbConfig cf)
    {
        if (cf.Driver != "sqlite")
            return base.CreateConnection(cf);

        var file = SqliteFile(cf);
        // The folder is created first; CreateDirectory does nothing when it already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        return new DbConnection<OdbcConnection>(this, cf, false, cs => new OdbcConnection($"Driver=SQLite3;Database={file}"));
    }

    // The SQLite3 ODBC driver binds no GUID parameters: a Guid goes in as its text
    public override System.Data.IDbDataParameter CreateParameter(PSql psql, object value)
    {
        return base.CreateParameter(psql, value is Guid && psql.Connection.Config.Driver == "sqlite" ? value.ToString() : value);
    }

    protected override void FirstConnectionForConfig(DbConnection dbc, DbConfig cf)
    {
        log.Trace(LF.Func);

        var cfg = Static<AppConfig>.V();
        CommonUpgradePattern upgrades = null;
        // Upgrades are chosen by config name; a database that matches none of the three gets no
        // upgrade.
        if (cf.Name == cfg.GetDbConfig().Name)
            upgrades = new LPRService.DbUpgrades.RecognitionDbUpgrades();
        else if (cf.Name == cfg.GetTagDbConfig().Name || cf.Name == cfg.GetTagCacheConfig().Name)
            upgrades = new LPRService.DbUpgrades.TagsDbUpgrades();

        if (upgrades == null)
            return;

        // All upgrade steps run in one transaction: on failure it is rolled back and the exception
        // fails the first connection.
        var txn = dbc.GetTransaction();
        try
        {
            upgrades.Upgrade(new UpgradeContext(VendorSpecificQueryFactory.Create(cf.Driver), dbc, txn));
            txn.Commit();
        }
        catch
        {
            txn.Rollback();
            throw;
        }
    }
}
