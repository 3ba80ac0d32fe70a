/*
 * Defines the versioned upgrade steps for the recognition database and plugs them into
 * CommonUpgradePattern. Each step is keyed by the version it reaches. Step 8 reads every TagConfig
 * row in the upgrade transaction and inserts it, with Revision reset to 0, through the dispatcher
 * on the tag database connection.
 */
using System.Linq;
using DbProvider;
using NLog;
using Database = LPRService.Database;
using Ralsavel.Internal.LibCommon;

namespace LPRService.DbUpgrades
{
	static partial class RecognitionDatabaseHelpers
	{
		static readonly Logger log = LogManager.GetCurrentClassLogger( );
		

		/// <summary>
		/// MaxVersion is the highest key here, so adding an entry such as {9, Upgrade_V9} raises it
		/// to 9.
		/// </summary>
		public static readonly UpgradeArray Upgrades = new UpgradeArrayLiteral {	
			{ 2, Upgrade_V2 }, { 3, Upgrade_V3 }, { 4, Upgrade_V4 }, { 5, Upgrade_V5 }, { 6, Upgrade_V6 }, { 7, Upgrade_V7 }, {8, Upgrade_V8}
		};


		static void Upgrade_V8( UpgradeContext up_ctx )
		{
		    var cfg = Static<AppConfig>.V( );
		    var disp = Static<LocalDispatcher>.V( );

		    // These rows are read on the recognition connection and transaction before any work is
		    // handed to the dispatcher.
		    var items =
		        up_ctx.Connection.QueryEx( up_ctx.Transaction, cmd => cmd.Select<Database.TagConfig>( ).ReadAny( ) );

		    disp.Dispatch(cfg.GetTagDbConfig( ), dbc =>
		    {
		        dbc.QueryEx(p =>
		        {
		            foreach(var item in items)
		            {
		                item.Revision = 0;
		                p.Insert(item, false).ExecNonQuery();
		            }
		        });
		    });
		}

		public static int MaxVersion => Upgrades.Max( x => x.Key );
	}

	class RecognitionDbUpgrades: CommonUpgradePattern
	{
		protected override UpgradeArray Upgrades => RecognitionDatabaseHelpers.Upgrades;
		protected override void VerifyDatabase( UpgradeContext uc )
		{
			// An existing ServiceConfig table means the version row is already there, so nothing
			// is seeded.
			if( uc.CheckTableExists<Database.ServiceConfig>( ) )
				return;

			uc.CreateTable<Database.ServiceConfig>( true );
			// Version 1 is the base state, since the steps start at 2.
			var entry = new Database.ServiceConfig {
				ItemId = "DatabaseVersion",
				Value = "1"
			};

			uc.Connection.QueryEx( uc.Transaction, p => p.Insert( entry, true ).ExecNonQuery( ) );
		}
		protected override int GetDbVersion( PSql p ) { return Database.ServiceConfigQuery.GetDatabaseVersion( p ); }
		protected override void SetDbVersion( PSql p, int v ) { Database.ServiceConfigQuery.SetDatabaseVersion( p, v ); }
	}
}
