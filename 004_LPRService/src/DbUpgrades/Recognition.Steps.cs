/*
 * The recognition database's upgrade steps V2 to V7. Steps V2 to V5 each create one table; V6 and
 * V7 create the results view over InteropPlate and the references view over RefInteropPlate,
 * through Execute in the upgrade's transaction.
 */
using DbProvider;
using LPRService.Models;
using Database = LPRService.Database;

namespace LPRService.DbUpgrades
{
	static partial class RecognitionDatabaseHelpers
	{
		// V2..V7 build the recognition database; the tags lived here until V8 moved them to the tags database.
		static void Upgrade_V2( UpgradeContext up_ctx ) { up_ctx.CreateTable<Database.TagConfig>( true ); }

		static void Upgrade_V3( UpgradeContext up_ctx ) { up_ctx.CreateTable<Database.InteropPlate>( true ); }

		static void Upgrade_V4( UpgradeContext up_ctx ) { up_ctx.CreateTable<Database.RefInteropPlate>( true ); }

		static void Upgrade_V5( UpgradeContext up_ctx ) { up_ctx.CreateTable<Database.Plate>( true ); }

		static void Upgrade_V6( UpgradeContext up_ctx )
		{
			// Time2 holds milliseconds, divided by 1000 into Unix seconds; SQLite and the other
			// drivers need different conversion functions, so 1000 gives one second after the
			// epoch.
			var crtm = up_ctx.Connection.Config.Driver == "sqlite"
				? "datetime(ip.Time2 / 1000, 'unixepoch')"
				: "FROM_UNIXTIME(ip.Time2 / 1000)";
			// Adds fixed columns: act is always 1, total_tags 0 and prev_Id NULL, while Id repeats
			// PlateGroupUid.
			Execute( up_ctx, $"CREATE VIEW {ApplicationStorage.RESULTS_VIEW_NAME} AS SELECT ip.*, ip.PlateGroupUid AS Id, " +
				$"ip.ChannelId AS cw, 1 AS act, {crtm} AS crtm, ip.Text AS plate, 0 AS total_tags, ip.Time2 AS time_stamp, " +
				"NULL AS prev_Id FROM InteropPlate ip" );
		}

		static void Upgrade_V7( UpgradeContext up_ctx )
		{
			Execute( up_ctx, $"CREATE VIEW {ApplicationStorage.REFERENCES_VIEW_NAME} AS SELECT r.*, " +
				"r.InteropPlate_PlateGroupUid AS PlateId, r.RefInteropPlateId AS Id FROM RefInteropPlate r" );
		}

		static void Execute( UpgradeContext up_ctx, string sql )
		{
			// Runs in the upgrade's transaction, so the view is created together with the step's
			// other changes.
			up_ctx.Connection.Query( up_ctx.Transaction, cmd => { cmd.ExecNonQuery( sql ); } );
		}
	}
}
