/*
 * Applies the same upgrade pattern to the tags database. It has two steps, and its version is kept
 * in ServiceConfig under its own item.
 */
using System.Linq;
using DbProvider;
using NLog;
using Database = LPRService.Database;

namespace LPRService.DbUpgrades
{
	static partial class TagsDatabaseHelpers
	{
		static readonly Logger log = LogManager.GetCurrentClassLogger( );


		public static readonly UpgradeArray Upgrades = new UpgradeArrayLiteral {	
			{ 2, Upgrade_V2 }, { 3, Upgrade_V3 }
		};

		/// <summary>
		/// With the current entries this is 3.
		/// </summary>
		public static int MaxVersion { get { return Upgrades.Max( x => x.Key ); } }
	}

	class TagsDbUpgrades: CommonUpgradePattern
	{
		protected override UpgradeArray Upgrades => TagsDatabaseHelpers.Upgrades;
		protected override void VerifyDatabase( UpgradeContext uc )
		{
			// If ServiceConfig already exists, the version is read from it unchanged.
			if( uc.CheckTableExists<Database.ServiceConfig>( ) )
				return;

			uc.CreateTable<Database.ServiceConfig>( true );
			// Seeds the tags version at 1, below the first step, which is 2.
			var entry = new Database.ServiceConfig
			{
				ItemId = "TagsDatabaseVersion",
				Value = "1"
			};

			uc.Connection.QueryEx( uc.Transaction, p => p.Insert( entry, true ).ExecNonQuery( ) );
		}
		/// <summary>
		/// These read and write the tags version, not the recognition DatabaseVersion.
		/// </summary>
		protected override int GetDbVersion( PSql p ) { return Database.ServiceConfigQuery.GetTagsDatabaseVersion( p ); }
		protected override void SetDbVersion( PSql p, int v ) { Database.ServiceConfigQuery.SetTagsDatabaseVersion( p, v ); }
	}
}
