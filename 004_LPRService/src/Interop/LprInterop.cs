using System;
using System.Collections.Generic;
using System.Linq;
using Ralsavel.Internal.LibCommon;
using Newtonsoft.Json;
using LPRService.Models;

namespace LPRService.Interop
{
    /// <summary>
    /// Settings for one recognition channel, stored as JSON; members marked JsonIgnore are runtime
    /// state and are not saved.
    /// </summary>
    public class ChannelConfig
    {
        [ Hint ]
        public ulong    Id                      { get; set; } // * identification key
        public string   Name                    { get; set; } // * channel name
        public Guid     ServerUid               { get; set; } // * server UID

        /// <summary>
        /// Runtime request only, so it is not written to the stored config.
        /// </summary>
        [ JsonIgnore ]
        public uint     Reload                  { get; set; } // * config reload request
        [Newtonsoft.Json.JsonIgnore]
        public IEnumerable<ServerConfig> AvailableServers { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public bool Active { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public bool EditMode { get; set; }

        public uint     Mode                    { get; set; } = 3; //both

        public uint     Enabled                 { get; set; } = 1;

        /// <summary>
        /// Frame size is runtime state and is not saved.
        /// </summary>
        [ JsonIgnore ]
        public uint     FrameWidth              { get; set; } // * input frame dimensions
        [ JsonIgnore ]
        public uint     FrameHeight             { get; set; }

        /// <summary>
        /// With Top and Left at zero, the default width and height of 1.0 cover the whole frame.
        /// </summary>
        public float    Width                   { get; set; } = 1.00f; // * region dimensions, relative
        public float    Height                  { get; set; } = 1.00f; // * region dimensions, relative
        public float    Top                     { get; set; }
        public float    Left                    { get; set; }

        [Hint(Description = "Number plate inclination from horizontal")]
        public float    Rotate                  { get; set; }

        [ Hint ]
        public float    Deviation               { get; set; } = 7.0f; // * character size variation from default

        /// <summary>
        /// Keep this no greater than CharSizeMax; neither setter checks the order.
        /// </summary>
        [Hint(Label = "Minimum character size", Description = "Minimum expected visible height of license plate characters, in pixels")]
        public uint     CharSizeMin             { get; set; } = 16; // minimal charater size in pixels
        [Hint(Label = "Maximum character size", Description = "Maximum expected visible height of license plate characters, in pixels")]
        public uint     CharSizeMax             { get; set; } = 56; // maximum charater size in pixels

        [Hint(Description = "Once or more country codes, sorted by priority")]
        public string Countries                 { get; set; } = ""; // single or multiple country codes
        /// <summary>
        /// Entries are not trimmed, so "DE, FR" yields " FR". A null Countries gives an empty
        /// sequence instead of throwing.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<string> ViewCountries => Countries?.Split(',') ?? new string[0];
        [Hint(Description = "Regular expression plate filter (only matching plates will be accounted")]
        public string   RegexFilter             { get; set; } = ""; // number assertion expression

        public uint     EngineAccuracyLevel     { get; set; } // accuracy level, 1, 2 or 3
        [Hint(Label = "License plate schema", Description = "Color chema of the license plates")]
        public uint     EnginePlateSchema       { get; set; } = 3; // plate schema constraint
        public uint     EngineImageContrast     { get; set; } = 2; // filter incoming frame by contrast

        [Hint(Label = "Plate presence time (ms)", Description = "Maximum time of recognition result aggregation")]
        public uint     PresenceTime            { get; set; } = 200; // maximum number rendering time if it was sent for recognizion
        [Hint(Label = "Analysis timeout", Description = "Maximum amount of time during which the frame")]
        public uint     Timeout                 { get; set; } = 170; // maximum time it can take to analyze single frame, milliseconds

        [Hint(Label = "Video engine threads", Description = "Number of recognition engine threads")]
        public uint VideoEngineThreads          { get; set; } = 2; // number of video threads to use

        [Hint(Label = "Frame delay", Description = "Minimum amount of time in milliseconds to wait before processing next frame. Frames arriving before given amount of time will be dropped")]
        public uint MinFrameGapMs               { get; set; } // next pipeline frame delay (milliseconds)

        public uint MinFrameConfidence          { get; set; } = 80; // minimum confidence of frame plate symbols
        public uint MinVideoConfidence          { get; set; } = 80; // minimum confidence all plate symbols

        [Hint(Label = "Frame engine threads")]
        public uint FrameEngineThreads          { get; set; } = 2; // number of still engine threads
        [Hint(Label = "Aggregation references", Description = "Minimum number of times for the plate to be detected before it is triggered")]
        public uint FrameAggregatorMinReferences{ get; set; } = 1; // minimum number of times aggregator matched particular plate

        [Hint(Label = "Aggregation time", Description = "The amount of time to collect similar results before triggering the plate")]
        public uint PlateTriggerMs              { get; set; } = 500; // time to wait stable results, beginning from the first match
        public uint PlateEndMs                  { get; set; } = 3000; // time to wait stable results, beginning from the last match
        public uint AggregatorMatchPrecision    { get; set; } = 2; // two plates are the same if they differ no more than N% of plate area
        [Hint(Label = "Motion filter", Description = "Changeless frames will be filtered based on motion threshold")]
        public uint MotionFilter                { get; set; } // filter frames without motion
        [Hint(Label = "Plate absence time", Description = "Minimum amount of time before the same plate can be triggered again, seconds")]
        public uint AbsenceTimeoutSec           { get; set; } = 10;    // delay between consequent plate triggers, seconds
        [JsonIgnore]
        public bool ShowFrameMode               { get; set; } = true;

        public uint Buffer1Size                 { get; set; } = 192;
        public uint Buffer2Size                 { get; set; } = 64;
        public uint MotionDiffThreshold         { get; set; } = 25;
        [Hint(Label = "Motion threshold", Description = "Motion trigger sensitivity")]
        public float MotionTriggerThreshold     { get; set; } = 2.5f;
        [Hint]
        public uint MotionPostProcessMs         { get; set; } = 2000;

        /// <summary>
        /// A channel is identified by Id together with ServerUid. The same Id on two servers counts
        /// as two channels, and all other settings are ignored when matching.
        /// </summary>
        public static bool
        ConfigRemovePredicate(ChannelConfig a, ChannelConfig b)
            => a.Id == b.Id && a.ServerUid == b.ServerUid;
    }

    /// <summary>
    /// Connection settings for one server and the channels it owns; members marked JsonIgnore are
    /// live state and are not saved.
    /// </summary>
    public class ServerConfig
    {
        [ Hint(Description = "Server address or hostname", PlaceHolder = "localhost")]
        public string   Host                { get; set; }

        [ Hint(Description = "Server port", PlaceHolder = "8080")]
        public int      Port                { get; set; } = 8080;
        [ Hint(Description = "Server user", PlaceHolder = "User")]
        public string   User                { get; set; }
        [ Hint(Description = "Server password", Password = true, PlaceHolder = "***")]
        public string   Password            { get; set; }
        // storage, readonly state
        public uint     ExternalId          { get; set; }
        public uint     CriteriaRevision    { get; set; }
        public uint     AbsenceTimeoutSec   { get; set; }

        [JsonIgnore]
        public bool     Connected           { get; set; }
        [JsonIgnore]
        public string Status { get; set; }
        [JsonIgnore]
        public bool EditMode { get; set; }
        [JsonIgnore]
        public bool     Reload              { get; set; }

        public string Title { get; set; }

        public Guid Uid { get; set; }

        [JsonIgnore]
        public string     PrettyPrint => $"{Title} ({Host}:{Port})";

        /// <summary>
        /// Starts as an empty list so a new config never has null Channels.
        /// </summary>
        public List<ChannelConfig> Channels { get; set; } = new List<ChannelConfig>();

        /// <summary>
        /// Servers match by Uid alone, so a changed Host or Port still matches the same entry.
        /// </summary>
        public static bool
        UidMatchPredicate(ServerConfig a, ServerConfig b)
            => a.Uid == b.Uid;

        /// <summary>
        /// Shallow copy: the clone shares the same Channels list and ChannelConfig objects with the
        /// original, so adding or removing channels on one changes the other.
        /// </summary>
        public ServerConfig
        Clone()
            => (ServerConfig) MemberwiseClone();

    }
}
