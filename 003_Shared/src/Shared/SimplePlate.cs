/*
 * A serializable plate reading with raw and normalized text, channel id, engine handle and time.
 */
using System;
using LPRService.Shared;

[Serializable]
public class SimplePlate
{
    public string Text { get; set; }
    public string NormalizedText { get; set; }
    public UInt64 ChanelId { get; set; }
    /// <summary>
    /// Same IntPtr engine handle type that IModuleOwner.TriggerEvent takes.
    /// </summary>
    public IntPtr Engine { get; set; }
    public DateTime Time { get; set; }
}
