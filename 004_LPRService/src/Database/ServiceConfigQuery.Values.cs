/*
 * Keeps integer settings as text rows keyed by ItemId. Reading gives 0 for a missing item, and
 * writing deletes any row with that key before inserting the new one, so each key has one row.
 */
namespace LPRService.Database
{
    using DbProvider;

    public static partial class ServiceConfigQuery
    {
        public static int GetServiceConfigValue(PSql cmd, string item_id)
        {
            var item = cmd.Select<ServiceConfig>().Where(x => x.ItemId == item_id).ReadFirstOrDefault();
            // int.Parse throws if a stored value is not an integer.
            return item == null ? 0 : int.Parse(item.Value);
        }

        public static void SetServiceConfigValue(PSql cmd, string item_id, int value)
        {
            cmd.Delete<ServiceConfig>().Where(x => x.ItemId == item_id).ExecNonQuery();
            cmd.Insert(new ServiceConfig { ItemId = item_id, Value = value.ToString() }, true).ExecNonQuery();
        }
    }
}
