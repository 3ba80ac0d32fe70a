/*
 * Supplies four fixed, named channel configuration profiles, looked up by name regardless of
 * letter case.
 */
using Ralsavel.Internal.LibCommon;
using LPRService.Interop;
using System.Collections.Generic;

namespace LPRService
{
  public class ConfigProfiles: IIndexer<string, ChannelConfig>
  {
    public ChannelConfig this[string index]
    {
      get
      {
        // Keys are stored lowercase, so "Slow" and "slow" both match; an unknown name yields null,
        // and a null name throws from ToLower.
        string lowercase = index.ToLower();
        // Every lookup returns the same shared ChannelConfig instance, so changes made by one
        // caller are seen by later lookups.
        return _entries.ContainsKey(lowercase)? _entries[lowercase]: null;
      }
      // Assignments are ignored; the profile set cannot be changed through the indexer.
      set
      {
      }
    }

    /// <summary>
    /// From fast to very slow, FrameAggregatorMinReferences goes 0, 1, 2, 2 and PresenceTime,
    /// PlateTriggerMs and PlateEndMs never decrease; the two slow profiles switch Mode from 2 to 1
    /// and add VideoEngineThreads, and only very slow sets MotionFilter to 0. FrameEngineThreads,
    /// Timeout and both buffer sizes are the same in all four.
    /// </summary>
    private readonly Dictionary<string, ChannelConfig> _entries = new Dictionary<string, ChannelConfig>
    {
      {
        "fast",
        new ChannelConfig 
        {
          MotionFilter               = 1,
          FrameEngineThreads         = 4,
          FrameAggregatorMinReferences = 0,
          Timeout                    = 170,
          Mode                       = 2,
          PresenceTime               = 200,
          PlateTriggerMs             = 300,
          PlateEndMs                 = 400,
          Buffer1Size                = 192,
          Buffer2Size                = 64
        }
      },
      {
        "moderate",
        new ChannelConfig
        {
          MotionFilter               = 1,
          FrameEngineThreads         = 4,
          FrameAggregatorMinReferences = 1,
          Timeout                    = 170,
          Mode                       = 2,
          PresenceTime               = 200,
          PlateTriggerMs             = 500,
          PlateEndMs                 = 600,
          Buffer1Size                = 192,
          Buffer2Size                = 64
        }
      },
      {
        "slow",
        new ChannelConfig
        {
          MotionFilter               = 1,
          FrameEngineThreads         = 4,
          FrameAggregatorMinReferences = 2,
          Timeout                    = 170,
          Mode                       = 1,
          VideoEngineThreads         = 4,
          PresenceTime               = 500,
          PlateTriggerMs             = 500,
          PlateEndMs                 = 600,
          Buffer1Size                = 192,
          Buffer2Size                = 64
        }
      },
      {
        "very slow",
        new ChannelConfig
        {
          MotionFilter               = 0,
          FrameEngineThreads         = 4,
          FrameAggregatorMinReferences = 2,
          Timeout                    = 170,
          Mode                       = 1,
          VideoEngineThreads         = 4,
          PresenceTime               = 1000,
          PlateTriggerMs             = 1000,
          PlateEndMs                 = 3000,
          Buffer1Size                = 192,
          Buffer2Size                = 64
        }
      }
    };
  }
}
