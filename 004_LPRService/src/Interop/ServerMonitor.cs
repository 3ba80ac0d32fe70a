/*
 * Wraps a native plate-recognition monitor handle in a managed class. The constructor serializes a
 * ServerConfig to JSON, creates the native monitor, registers managed delegates as native
 * callbacks and connects. Native events reach managed subscribers through the four handler
 * collections and their Impl dispatch methods. The channel list and the server config are shared
 * with the disconnect handler under _sync. Instance methods get the handle through
 * EnsureCppMonitor, so they throw after Dispose. Static methods call the native library without a
 * monitor, and GetFrame and TriggerExternalEvent take an engine pointer such as the one plate
 * callbacks deliver.
 */
using Ralsavel.Internal.LibCommon;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using DbProvider;
using LPRService.Database;
using LPRService.Shared;
using System.Collections.ObjectModel;

namespace LPRService.Interop
{
	public partial class ServerMonitor : IDisposable
	{
		#region Internals

		/// <summary>
		/// Native callbacks use stdcall with ANSI strings, and string data arrives as a pointer
		/// plus a byte count.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate void GenericIntCallback(IntPtr monitor, uint value);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate void JsonCallback(IntPtr monitor, IntPtr buffer, UInt64 buffer_size);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate void SearchCallback(IntPtr monitor, IntPtr response, double from, double to, IntPtr buffer, UInt64 buffer_size);

		/// <summary>
		/// Here the first argument is named engine rather than monitor; ManagedPlateCallback passes
		/// it through, so subscribers can hand it to GetFrame or TriggerExternalEvent.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate void PlateCallback(IntPtr engine, IntPtr buffer, UInt64 buffer_size);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate void PointerCallback(IntPtr monitor, IntPtr value);

		public delegate void ManagedChannelsCallback(ServerMonitor monitor, List<SimpleChannel> channels);

		public delegate void ManagedSearchCallback(ServerMonitor m, double from, double to, string config, IntPtr response);

		public delegate void ManagedPlateCallback(IntPtr engine, string json_text);
		#endregion

		#region Native methods

		public const string LibName = "LPREngine.dll";

		[DllImport(LibName)]
		static extern IntPtr CreateMonitor_(IntPtr json_text, UInt64 len);

		[DllImport(LibName)]
		static extern IntPtr DestroyMonitor_(IntPtr monitor);

		[DllImport(LibName)]
		static extern IntPtr Connect_(IntPtr monitor);

		[DllImport(LibName)]
		static extern IntPtr SetChannelsCallback_(IntPtr monitor, IntPtr callback);

		[DllImport(LibName)]
		static extern IntPtr SetConnectedCallback_(IntPtr monitor, IntPtr callback);

		[DllImport(LibName)]
		static extern IntPtr SetDisconnectedCallback_(IntPtr monitor, IntPtr callback);

		[DllImport(LibName)]
		static extern IntPtr SetSearchCallback_(IntPtr monitor, IntPtr callback);

		[DllImport(LibName)]
		static extern IntPtr SetTriggerPlateCallback_(IntPtr monitor, IntPtr pCallback);

		[DllImport(LibName)]
		static extern IntPtr SetEndPlateCallback_(IntPtr monitor, IntPtr pCallback);

		[DllImport(LibName)]
		static extern IntPtr SetTagsCallback_(IntPtr monitor, IntPtr callback);

		[DllImport(LibName)]
		static extern IntPtr CreateLiveToken_(IntPtr monitor, UInt32 channel_id, IntPtr buffer, UInt64 buffer_len);

		/// <summary>
		/// Width and height come back through the ref parameters; DecodeTestSample calls this with
		/// a zero buffer pointer and zero length.
		/// </summary>
		[DllImport(LibName)]
		static extern IntPtr DecodeTestSample_(IntPtr monitor, UInt32 channel_id, IntPtr buffer, ref UInt64 buffer_len, ref UInt64 width, ref UInt64 height);

		[DllImport(LibName)]
		static extern void UpdateConfiguration_(IntPtr monitor, IntPtr buffer, UInt64 buffer_len);

		[DllImport(LibName)]
		static extern void AddTag_(IntPtr crit, IntPtr tag_data);

		[DllImport(LibName)]
		static extern void UpdateSearchCriteria_(IntPtr monitor);

		[DllImport(LibName)]
		static extern void GetHostForChannelId_(IntPtr monitor, uint channel_id, IntPtr buffer, ref ulong buffer_len);

		/// <summary>
		/// buffer_len is passed by reference and read back as the frame size after the call.
		/// </summary>
		[DllImport(LibName)]
		static extern UInt64 GetFrame_(IntPtr pEngine, UInt64 index, IntPtr buffer, ref UInt64 buffer_len);

		[DllImport(LibName)]
		static extern UInt64 TriggerExternalEvent_(IntPtr pEngine, IntPtr buffer, UInt64 buffer_len);

		[DllImport(LibName)]
		static extern void PushSearchResult_(IntPtr respone, uint target_id, IntPtr buffer, UInt64 buffer_len);

		[DllImport(LibName)]
		static extern void FinishSearch_(IntPtr respone, uint code);

		[DllImport(LibName)]
		static extern void SetSimChars_(IntPtr buffer, UInt64 buffer_len);

		[DllImport(LibName)]
		static extern void NormalizePlate_(IntPtr buffer, UInt64 buffer_len, IntPtr dst_buffer, ref UInt64 dst_buffer_len);

		[DllImport(LibName)]
		static extern void GetLicenseInfo_(IntPtr dst_buffer, ref UInt64 dst_buffer_len);

		[DllImport(LibName)]
		static extern void SetLicenseCode_(IntPtr buffer, UInt64 buffer_len);

		[DllImport(LibName)]
		static extern void SetActivationCode_(IntPtr buffer, UInt64 buffer_len);

		[DllImport(LibName)]
		static extern void RequestTrial_();

		[DllImport(LibName)]
		static extern void GetVersionInfo_(IntPtr dst_buffer, ref UInt64 dst_buffer_len);

		[DllImport(LibName)]
		static extern void GetSystemId_(IntPtr buffer, UInt64 buffer_len, IntPtr dst_buffer, ref UInt64 dst_buffer_len);

		/// <summary>
		/// This is public so callers can install a logger. The delegate passed through
		/// SetLogCallback_ must stay referenced by the caller for as long as the native side may
		/// call it, or the garbage collector can reclaim it.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public delegate void LogCallback(int dest, IntPtr buffer, UInt64 buffer_size);

		[DllImport(LibName)]
		public static extern void SetLogCallback_(IntPtr callback);

		[DllImport(LibName)]
		static extern void ResolveErrorCode_(UInt32 code, IntPtr buffer, ref UInt64 buffer_len);

		[DllImport(LibName)]
		static extern void Yuv2Rgb_(IntPtr yuv_buffer, IntPtr rgb_buffer, UInt64 width, UInt64 height);

		[DllImport(LibName)]
		public static extern void Test_(IntPtr buffer, UInt64 buffer_len);
		#endregion

		/// <summary>
		/// The constructor builds all four collections on the same _event_sync object.
		/// </summary>
		readonly EventBoilerPlate<ManagedChannelsCallback> _handlers_channels;
		readonly EventBoilerPlate<ManagedSearchCallback> _handlers_search;
		readonly EventBoilerPlate<ManagedPlateCallback> _handlers_plate_trigger;
		readonly EventBoilerPlate<ManagedPlateCallback> _handlers_plate_end;

		/// <summary>
		/// These delegates stay in readonly fields for the object's lifetime because the native
		/// monitor holds only raw function pointers to them. A delegate that became unreachable
		/// could be collected while native code still calls it.
		/// </summary>
		readonly JsonCallback _cb_channels;
		readonly JsonCallback _cb_connected;
		readonly GenericIntCallback _cb_disconnected;
		readonly SearchCallback _cb_search;
		readonly PlateCallback _cb_plate_trigger;
		readonly PlateCallback _cb_plate_end;
		readonly PointerCallback _cb_tags;

		/// <summary>
		/// Guarded by _sync; GetChannels hands out copies and the disconnect handler clears it.
		/// </summary>
		private readonly List<SimpleChannel> _channels = new List<SimpleChannel>();
		private readonly Logger log = LogManager.GetCurrentClassLogger();
		readonly object _event_sync = new object();

		readonly object _sync = new object();
		/// <summary>
		/// The disconnect handler replaces this under _sync with the config returned from
		/// AppConfig.UpdateServerStatus.
		/// </summary>
		ServerConfig _cf;
		IntPtr _cpp_monitor;
		
		/// <summary>
		/// _connection_error keeps the first nonzero disconnect code and _last_connection_error
		/// keeps the latest one: codes 0, 5, 7 leave them at 5 and 7.
		/// </summary>
		uint _last_connection_error;
		uint _connection_error;

		public ServerMonitor(ServerConfig cf)
		{
			log.Warn(LF.Func);
			_handlers_search = new EventBoilerPlate<ManagedSearchCallback>(_event_sync);
			_handlers_channels = new EventBoilerPlate<ManagedChannelsCallback>(_event_sync);
			_handlers_plate_trigger = new EventBoilerPlate<ManagedPlateCallback>(_event_sync);
			_handlers_plate_end = new EventBoilerPlate<ManagedPlateCallback>(_event_sync);

			_cf = cf;
			string config = JsonConvert.SerializeObject(_cf);
			// The handle is checked before any callback is registered, so a failed create throws
			// without further native calls.
			_cpp_monitor = _g.InvokeStringBuffer(config, CreateMonitor_);
			if (IntPtr.Zero == _cpp_monitor)
			{
				throw new InvalidOperationException("Could not create server monitor");
			}

			#region Save callbacks so GC does not delete them
			_cb_plate_trigger = NativeHandler_PlateTrigger;
			SetTriggerPlateCallback_(_cpp_monitor, Marshal.GetFunctionPointerForDelegate(_cb_plate_trigger));

			_cb_plate_end = NativeHandler_PlateEnd;
			SetEndPlateCallback_(_cpp_monitor, Marshal.GetFunctionPointerForDelegate(_cb_plate_end));

			_cb_channels = NativeHandler_ChannelsStatus;
			SetChannelsCallback_(_cpp_monitor, Marshal.GetFunctionPointerForDelegate(_cb_channels));

			_cb_connected = NativeHandler_Connected;
			SetConnectedCallback_(_cpp_monitor, Marshal.GetFunctionPointerForDelegate(_cb_connected));

			_cb_disconnected = NativeHandler_Disconnected;
			SetDisconnectedCallback_(_cpp_monitor, Marshal.GetFunctionPointerForDelegate(_cb_disconnected));

			_cb_search = NativeHandler_Search;
			SetSearchCallback_(_cpp_monitor, Marshal.GetFunctionPointerForDelegate(_cb_search));

			_cb_tags = NativeHandler_Tags;
			SetTagsCallback_(_cpp_monitor, Marshal.GetFunctionPointerForDelegate(_cb_tags));
			#endregion

			// Connect runs last, after every callback is registered, so events raised once
			// connected reach the managed handlers.
			Connect();
		}

		public void Dispose()
		{
			log.Warn(LF.Func);
			IntPtr monitor;
			// The handle is swapped to zero under the lock so later EnsureCppMonitor calls throw,
			// and the native destroy runs outside the lock.
			lock (_sync) { monitor = _cpp_monitor; _cpp_monitor = IntPtr.Zero; }
			DestroyMonitor_(monitor);
		}

		IntPtr EnsureCppMonitor()
		{
			IntPtr monitor;
			// Reads the handle under _sync and throws InvalidOperationException once Dispose has
			// zeroed it. The constructor already throws if creation failed, so a zero here means
			// the monitor was disposed.
			lock (_sync) monitor = _cpp_monitor;
			if (IntPtr.Zero == monitor) throw new InvalidOperationException();
			return monitor;
		}

		/// <summary>
		/// Reads the cached config without taking _sync; the disconnect handler sets Connected to
		/// false.
		/// </summary>
		public bool Connected { get => _cf.Connected; }

		public void Connect()
		{
			IntPtr monitor = EnsureCppMonitor();
			Connect_(monitor);
		}

		public static LicenseInfo GetLicenseInfo()
		{
			// The native call writes into a 1024-byte buffer and updates len, and only len bytes
			// are read back as the string given to LicenseInfo.
			return new LicenseInfo(_g.InvokeBuffer(new byte[1024], (p, len) =>
			{
				GetLicenseInfo_(p, ref len);
				return _g.ExtractNativeString(p, (int)len);
			}));
		}

		public static void SetLicense(string smth)
		{
			_g.InvokeStringBuffer(smth,
				(p, len) => SetLicenseCode_(p, len)
			);
		}

		public static void SetActivation(string smth)
		{
			_g.InvokeStringBuffer(smth,
				(p, len) => SetActivationCode_(p, len)
			);
		}

		public static void RequestTrial()
		{
			RequestTrial_();
		}

		public static string GetVersionInfo()
		{
			return _g.InvokeBuffer(new byte[1024], (p, len) => {
				GetVersionInfo_(p, ref len);
				return _g.ExtractNativeString(p, (int)len);
			});
		}

		public static string GetSystemId(string license_key)
		{
			// The calls are nested: the license key goes in through the outer call, and a separate
			// 1024-byte buffer receives the id, whose written length bounds the returned string.
			return _g.InvokeStringBuffer(license_key, (p_lk, len_lk) => {
				return _g.InvokeBuffer(new byte[1024], (p, len) => {
					GetSystemId_(p_lk, len_lk, p, ref len);
					return _g.ExtractNativeString(p, (int)len);
				});
			});
		}

		public ServerConfig GetServerConfig()
		{
			// Returns the current _cf reference without locking. After a disconnect this is the
			// object built by UpdateServerStatus, and UpdateConfiguration does not change it.
			return _cf;
		}

		public ReadOnlyCollection<SimpleChannel> GetChannels()
		{
			// Copies the list under _sync so callers get a snapshot that the disconnect handler's
			// Clear cannot alter.
			lock (_sync) return new ReadOnlyCollection<SimpleChannel>(_channels.ToList());
		}

		public void UpdateConfiguration(ServerConfig cf)
		{
			string conf = JsonConvert.SerializeObject(cf);
			_g.InvokeStringBuffer(conf, (p, len) =>
			{
				// The handle is fetched inside the callback, so a disposed monitor throws only
				// after the JSON has been prepared.
				IntPtr monitor = EnsureCppMonitor();
				UpdateConfiguration_(monitor, p, len);
			});
		}

		public void DecodeTestSample(uint channel_id, ref ulong w, ref ulong h)
		{
			UInt64 len = 0;
			IntPtr monitor = EnsureCppMonitor();
			DecodeTestSample_(monitor, channel_id, IntPtr.Zero, ref len, ref w, ref h);
		}

		public static byte[] GetFrame(IntPtr engine, ulong index)
		{
			// frame_size starts at 0 and takes the length written by the native call. The fixed
			// buffer is then trimmed to that length, so a zero length yields an empty array.
			ulong frame_size = 0;
			byte[] frame = new byte[18662400];
			_g.InvokeBuffer(frame, (p,len) =>
			{
				GetFrame_(engine, index, p, ref len);
				frame_size = len;
			});
			Array.Resize(ref frame, (int)frame_size);
			return frame;
		}

		public static void TriggerExternalEvent(IntPtr engine, ExternalEventTriggerConfig eetc)
		{
			// The trigger config is serialized to JSON and sent to the given engine, not the
			// monitor, so this can be called without a ServerMonitor instance.
			_g.InvokeStringBuffer(JsonConvert.SerializeObject(eetc), (p, len) =>
				TriggerExternalEvent_(engine, p, len)
			);
		}

		public void CreateLiveToken(uint channel_id, string token)
		{
			_g.InvokeStringBuffer(token, (p, len) =>
			{
				IntPtr monitor = EnsureCppMonitor();
				return CreateLiveToken_(monitor, channel_id, p, len);
			});
		}

		public string ResolveHttpApiError(uint code)
		{
			// Native code writes into a 256-byte buffer and sets len. The text is captured in the
			// closure variable because InvokeBuffer's return value is not used here.
			string resolved = "";
			_g.InvokeBuffer(new byte[0x100], (p, len) =>
			{
				ResolveErrorCode_(code, p, ref len);
				resolved = _g.ExtractNativeString(p, (int)len);
			});
			return resolved;
		}

		#region OnChannelsStatus

		public event ManagedChannelsCallback OnChannelsStatus
		{
			add { _handlers_channels.Add(value); }
			remove { _handlers_channels.Remove(value); }
		}

		void OnChannelsStatusImpl()
		{
			_handlers_channels.Use(eg =>
			{
				log.Info(LF.Func_(_cf.Status));
				foreach (var handler in eg)
					handler(this, GetChannels().ToList());
			});
		}
		#endregion

		#region OnDisconnected
		void NativeHandler_Disconnected(IntPtr monitor, uint value)
		{
			string msg;
			lock (_sync)
			{
				// The status text depends on the code: 0 gives plain "Disconnected", and any other
				// code appends the text from ResolveHttpApiError, which calls native code while
				// _sync is held.
				var app_cf = Static<AppConfig>.V();
				_cf = app_cf.UpdateServerStatus(new ServerConfig
				{
					Uid = _cf.Uid,
					Connected = false,
					Status = value == 0 ? "Disconnected" : _g.W("Disconnected - {0}", ResolveHttpApiError(value)),
				});

				if (0 == _connection_error)
					_connection_error = value;
				_last_connection_error = value;

				// Channels are dropped here, so GetChannels returns an empty collection after a
				// disconnect.
				_channels.Clear();
				// The log message is built inside the lock so it reflects this update of _cf, and
				// it is written after the lock is released.
				msg = (string)LF.Func_(_cf.Status, null, monitor, value);
			}
			log.Info(msg);
		}
		#endregion

		#region OnSearch
		public event ManagedSearchCallback OnSearch
		{
			add { _handlers_search.Add(value); }
			remove { _handlers_search.Remove(value); }
		}

		/// <summary>
		/// Each handler receives the native response pointer, and results go back through
		/// PushSearchResult with that pointer.
		/// </summary>
		void OnSearchImpl(double from, double to, string search_config, IntPtr response)
		{
			_handlers_search.Use(eg =>
			{
				foreach (var handler in eg)
					handler(this, from, to, search_config, response);
			});
		}

		public void PushSearchResult(IntPtr response, UInt32 target_id, string json_text)
		{
			_g.InvokeStringBuffer(json_text,
				(p, len) =>
				{
					PushSearchResult_(response, target_id, p, len);
				}
			);
		}

		void FinishSearch(IntPtr response)
		{
			// Always reports code 0 to the native side.
			FinishSearch_(response, 0);
		}
		#endregion

		#region PlateEvents

		public event ManagedPlateCallback OnPlateTrigger
		{
			add { _handlers_plate_trigger.Add(value); }
			remove { _handlers_plate_trigger.Remove(value); }
		}

		/// <summary>
		/// The engine pointer and JSON text are passed unchanged to every trigger subscriber.
		/// </summary>
		void TriggerPlateImpl(IntPtr engine, string json_text)
		{
			_handlers_plate_trigger.Use(eg =>
			{
				foreach (var handler in eg)
					handler(engine, json_text);
			});
		}

		public event ManagedPlateCallback OnPlateEnd
		{
			add { _handlers_plate_end.Add(value); }
			remove { _handlers_plate_end.Remove(value); }
		}

		void EndPlateImpl(IntPtr engine, string json_text)
		{
			_handlers_plate_end.Use(eg =>
			{
				foreach (var handler in eg)
					handler(engine, json_text);
			});
		}

		public string GetHostForChannelId(uint channel_id)
		{
			string host_addr = "";
			// The host text is read from a 256-byte buffer, bounded by the length the native call
			// writes back.
			_g.InvokeBuffer(new byte[0x100], (p, len) =>
			{
				IntPtr monitor = EnsureCppMonitor();
				GetHostForChannelId_(monitor, channel_id, p, ref len);
				host_addr = _g.ExtractNativeString(p, (int)len);
			});
			return host_addr;
		}
		#endregion


		public static void SetSimChars(string sim_chars)
		{
			_g.InvokeStringBuffer(sim_chars, (p, len) =>
			{
				SetSimChars_(p, len);
			});
		}

		public static string NormalizePlate(string text)
		{
			string normalized = "";
			// The input plate text and a 256-byte output buffer are both handed to the native
			// normalizer. normalized starts empty and is set from the output buffer, up to the
			// written length.
			_g.InvokeStringBuffer(text, (p, len) =>
			{
				_g.InvokeBuffer(new byte[0x100], (p2, len2) =>
				{
					NormalizePlate_(p, len, p2, ref len2);
					normalized = _g.ExtractNativeString(p2, (int)len2);
				});
			});
			return normalized;
		}
	}
}
