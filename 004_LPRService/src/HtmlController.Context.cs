using System;
using System.Linq;
using LPRService.Interop;

namespace LPRService
{
    public partial class HtmlController
    {
        /// <summary>The channel a page is about: query parameters "channel" (id) and "server" (server uid).</summary>
        private ChannelRelatedContext GetCommonChannelRelatedContext()
        {
            // Returns null when either parameter is missing or unparsable. Monitor stays null when
            // no monitor has that server uid.
            if (!uint.TryParse(QueryParameters["channel"], out var channel_id) || !Guid.TryParse(QueryParameters["server"], out var server_uid))
                return null;

            return new ChannelRelatedContext
            {
                Valid = true,
                ChannelId = channel_id,
                ServerUid = server_uid,
                Monitor = _svc_impl.GetMonitors().FirstOrDefault(m => m.GetServerConfig().Uid == server_uid),
            };
        }

        private class PlateTemplate
        {
            public string Name { get; set; }
        }

        /// <summary>The engine reports no plate templates, so no result names one.</summary>
        private PlateTemplate GetTemplate(int template_id)
        {
            return null;
        }
    }
}
