/*
 * Native engine callbacks arrive here as a buffer pointer with a byte count and are passed on.
 * Plate trigger and end go to their Impl methods, channel status JSON replaces the channel list,
 * and the connected message rewrites the stored server config. A search request goes to
 * OnSearchImpl and then FinishSearch. State is changed under _sync, while follow-up calls such as
 * OnChannelsStatusImpl and UpdateSearchCriteria_ run after the lock is released.
 */
using Ralsavel.Internal.LibCommon;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using DbProvider;
using LPRService.Database;

namespace LPRService.Interop
{
	// The native callbacks of the engine, turned into the monitor's events and configuration updates.
	public partial class ServerMonitor
	{
		void NativeHandler_PlateTrigger(IntPtr engine, IntPtr buffer, UInt64 buffer_size)
		{
			TriggerPlateImpl(engine, _g.ExtractNativeString(buffer, (int)buffer_size));
		}

		void NativeHandler_PlateEnd(IntPtr engine, IntPtr buffer, UInt64 buffer_size)
		{
			EndPlateImpl(engine, _g.ExtractNativeString(buffer, (int)buffer_size));
		}

		void NativeHandler_ChannelsStatus(IntPtr monitor, IntPtr buffer, UInt64 buffer_size)
		{
			var channels = JsonConvert.DeserializeObject<List<SimpleChannel>>(_g.ExtractNativeString(buffer, (int)buffer_size));
			// Clear and AddRange share one lock, so a reader that also takes _sync sees either the
			// old list or the new one, never an empty gap.
			lock (_sync)
			{
				_channels.Clear();
				// A payload of JSON null deserializes to null, which empties the list rather than
				// throwing.
				_channels.AddRange(channels ?? new List<SimpleChannel>());
			}
			OnChannelsStatusImpl();
		}

		void NativeHandler_Connected(IntPtr monitor, IntPtr buffer, UInt64 buffer_size)
		{
			// An empty or null payload gives a default ServerConfig, so the monitor is still
			// marked connected.
			var sc = JsonConvert.DeserializeObject<ServerConfig>(_g.ExtractNativeString(buffer, (int)buffer_size)) ?? new ServerConfig();
			lock (_sync)
			{
				// Uid, Connected and Status are set after deserialization, so whatever the JSON
				// held for them is overwritten; _cf then becomes what UpdateServerConfig returns.
				sc.Uid = _cf.Uid;
				sc.Connected = true;
				sc.Status = "Connected";
				_cf = Static<AppConfig>.V().UpdateServerConfig(sc);
				_connection_error = 0;
			}
			log.Info(LF.Func_(_cf.Status));
		}

		void NativeHandler_Search(IntPtr monitor, IntPtr response, double from, double to, IntPtr buffer, UInt64 buffer_size)
		{
			OnSearchImpl(from, to, _g.ExtractNativeString(buffer, (int)buffer_size), response);
			// FinishSearch runs on the same response only after OnSearchImpl returns, so it
			// follows every result pushed synchronously during the search.
			FinishSearch(response);
		}

		// The engine asks for the tags to look for: each goes into its search criteria, then the criteria's revision moves on.
		void NativeHandler_Tags(IntPtr monitor, IntPtr criteria)
		{
			var tags = TagConfig.UseExternalOrCacheConnection(dbc => dbc.QueryEx(p => p.Select<TagConfig>().ReadAny()));
			foreach (var tag in tags)
				_g.InvokeStringBuffer(JsonConvert.SerializeObject(tag), (p, len) => AddTag_(criteria, p));

			lock (_sync)
			{
				// The revision is bumped and saved under _sync only after every tag has been added
				// to criteria, and UpdateSearchCriteria_ runs once the lock is released.
				_cf.CriteriaRevision++;
				Static<AppConfig>.V().UpdateSearchCriteria(_cf);
			}
			UpdateSearchCriteria_(monitor);
		}

		// A frame of the engine (I420) as 24-bit RGB
		public static byte[] Yuv2Rgb(byte[] yuv, ulong width, ulong height)
		{
			// Three bytes per pixel: a 4x2 frame gives a 24-byte output, filled by the native call
			// through pinned pointers to both arrays.
			var rgb = new byte[width * height * 3];
			_g.InvokeBuffer(yuv, (p_yuv, len_yuv) => _g.InvokeBuffer(rgb, (p_rgb, len_rgb) => Yuv2Rgb_(p_yuv, p_rgb, width, height)));
			return rgb;
		}
	}
}
