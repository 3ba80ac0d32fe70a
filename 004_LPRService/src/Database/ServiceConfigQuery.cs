/*
 * Gives typed get and set pairs for the schema version, the trigger revision and the tags schema
 * version. Each method pairs one ServiceConfig key constant with the shared GetServiceConfigValue
 * or SetServiceConfigValue helper. They all run on the PSql command the caller passes in, so the
 * caller picks the database.
 */
namespace LPRService.Database
{
    using DbProvider;

    public static partial class ServiceConfigQuery
    {
        public static int GetDatabaseVersion(PSql cmd)
        {
            return GetServiceConfigValue(cmd, ServiceConfig.DatabaseVersion);
        }

        public static void SetDatabaseVersion(PSql cmd, int version)
        {
            SetServiceConfigValue(cmd, ServiceConfig.DatabaseVersion, version);
        }

        public static int GetTriggerRevision(PSql cmd)
        {
            return GetServiceConfigValue(cmd, ServiceConfig.TriggerRevision);
        }

        /// <summary>
        /// TagConfig.UpdateTagsDb reads this value, adds one and writes it back while holding
        /// TriggerMutex.Sync.
        /// </summary>
        public static void SetTriggerRevision(PSql cmd, int version)
        {
            SetServiceConfigValue(cmd, ServiceConfig.TriggerRevision, version);
        }

        public static int GetTagsDatabaseVersion(PSql cmd)
        {
            return GetServiceConfigValue(cmd, ServiceConfig.TagsDatabaseVersion);
        }

        public static void SetTagsDatabaseVersion(PSql cmd, int version)
        {
            SetServiceConfigValue(cmd, ServiceConfig.TagsDatabaseVersion, version);
        }
    }
}
