namespace LPRService.Interop
{
    /// <summary>A channel as the engine reports it (channels status JSON) or as the settings configure it.</summary>
    public class SimpleChannel
    {
        public SimpleChannel() { }

        /// <summary>
        /// Built from settings: ServerChannel stays false and the server uid is kept as text.
        /// </summary>
        public SimpleChannel(ChannelConfig ch, ServerConfig sv)
        {
            Id = ch.Id;
            Name = ch.Name;
            ServerUid = sv.Uid.ToString();
            Active = ch.Active;
        }

        public ulong Id { get; set; }
        public string Name { get; set; }
        public string ServerUid { get; set; }
        public bool ServerChannel { get; set; }
        public bool Active { get; set; }
    }
}
