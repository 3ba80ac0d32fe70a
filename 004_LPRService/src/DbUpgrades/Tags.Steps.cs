/*
 * Schema steps of the tags database: the version 2 step creates the TagConfig table, and the
 * version 3 step creates the InstanceConfig table.
 */
using DbProvider;
using Database = LPRService.Database;

namespace LPRService.DbUpgrades
{
	static partial class TagsDatabaseHelpers
	{
		static void Upgrade_V2( UpgradeContext up_ctx ) { up_ctx.CreateTable<Database.TagConfig>( true ); }

		static void Upgrade_V3( UpgradeContext up_ctx ) { up_ctx.CreateTable<Database.InstanceConfig>( true ); }
	}
}
