/*
 * Holds the text, normalized text, time in seconds or other units as a double, tags and thumbnail
 * that accompany an externally triggered event.
 */
using System;
using System.Collections.Generic;

namespace LPRService.Shared
{
    /// <summary>
    /// Deriving from MarshalByRefObject lets instances be used across application domain boundaries
    /// through a proxy.
    /// </summary>
    public class ExternalEventTriggerConfig : MarshalByRefObject
    {
        public string Text { get; set; }
        public string NormText { get; set; }
        public double Time { get; set; }
        public IEnumerable<string> Tags { get; set; }
        public string Thumbnail { get; set; }
    }
}
