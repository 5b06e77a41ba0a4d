/*
 * Starts the tracker maker's configuration program for calibration, and declares the stream-engine
 * C API: enums, structs and callback delegates laid out to match the library, plus NativeMethods
 * importing its functions. Several imports are private and wrapped by internal methods that fill
 * in fixed arguments (no custom allocator, interactive field of use, device count from the array)
 * or turn a receiver callback into a returned list. Enum member order gives the native integer
 * values and struct field order and fixed string sizes give the memory layout, so neither can
 * change on its own.
 */
namespace DalraNo.GazeInput.Tobii
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using System.Runtime.InteropServices;
	using System.Threading.Tasks;
	using System.Windows;

	public partial class StreamEngine
	{
		/// <summary>
		/// The tracker maker's own calibration: its configuration program, started in calibration
		/// mode. Completes when the program exits, true when it ran to a normal end.
		/// </summary>
		public Task<bool> Calibrate(Window parentWindow)
		{
			Logger.Trace("Calibrate");
			// ProgramFilesX86 is searched before ProgramFiles, and the first folder holding the
			// program is used.
			var programFiles = new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles };
			foreach (var folder in programFiles)
			{
				var exe = Path.Combine(Environment.GetFolderPath(folder), "Tobii", "Tobii Configuration", "Tobii.Configuration.exe");
				if (!File.Exists(exe)) continue;
				// The wait runs on a worker thread, so the caller's thread is not held while the
				// program runs.
				return Task.Run(() =>
				{
					try
					{
						// Disposing the Process object releases its handle only; by then the
						// program has exited.
						using (var process = Process.Start(exe, "--calibrate"))
						{
							process.WaitForExit();
							// Exit code 0 counts as a normal end; any other code gives false.
							return process.ExitCode == 0;
						}
					}
					catch (Exception e)
					{
						// Any exception from starting or waiting is logged and gives false instead
						// of a faulted task.
						Logger.Warn(e, "Unable to start Tobii calibration");
						return false;
					}
				});
			}
			// No folder held the program, so an already completed false task is returned.
			Logger.Warn("Tobii calibration program not found");
			return Task.FromResult(false);
		}
	}

	/// <summary>
	/// Members have no explicit values, so each code is its position from zero; inserting or
	/// reordering members changes what each code means.
	/// </summary>
	public enum tobii_error_t
	{
		TOBII_ERROR_NO_ERROR,
		TOBII_ERROR_INTERNAL,
		TOBII_ERROR_INSUFFICIENT_LICENSE,
		TOBII_ERROR_NOT_SUPPORTED,
		TOBII_ERROR_NOT_AVAILABLE,
		TOBII_ERROR_CONNECTION_FAILED,
		TOBII_ERROR_TIMED_OUT,
		TOBII_ERROR_ALLOCATION_FAILED,
		TOBII_ERROR_INVALID_PARAMETER,
		TOBII_ERROR_CALIBRATION_ALREADY_STARTED,
		TOBII_ERROR_CALIBRATION_NOT_STARTED,
		TOBII_ERROR_ALREADY_SUBSCRIBED,
		TOBII_ERROR_NOT_SUBSCRIBED,
		TOBII_ERROR_OPERATION_FAILED,
		TOBII_ERROR_CONFLICTING_API_INSTANCES,
		TOBII_ERROR_CALIBRATION_BUSY,
		TOBII_ERROR_CALLBACK_IN_PROGRESS,
		TOBII_ERROR_TOO_MANY_SUBSCRIBERS,
		TOBII_ERROR_CONNECTION_FAILED_DRIVER,
		TOBII_ERROR_UNAUTHORIZED,
		TOBII_ERROR_FIRMWARE_UPGRADE_IN_PROGRESS,
	}

	/// <summary>
	/// INVALID is 0 and VALID 1 in the validity field of a gaze point.
	/// </summary>
	public enum tobii_validity_t { TOBII_VALIDITY_INVALID, TOBII_VALIDITY_VALID }

	public enum tobii_user_presence_status_t
	{
		TOBII_USER_PRESENCE_STATUS_UNKNOWN,
		TOBII_USER_PRESENCE_STATUS_AWAY,
		TOBII_USER_PRESENCE_STATUS_PRESENT,
	}

	public enum tobii_device_list_change_type_t
	{
		TOBII_DEVICE_LIST_CHANGE_TYPE_ADDED,
		TOBII_DEVICE_LIST_CHANGE_TYPE_REMOVED,
		TOBII_DEVICE_LIST_CHANGE_TYPE_CHANGED,
	}

	/// <summary>
	/// Positional values from zero, like the error enum.
	/// </summary>
	public enum tobii_device_readiness_t
	{
		TOBII_DEVICE_READINESS_WAITING_FOR_FIRMWARE_UPGRADE,
		TOBII_DEVICE_READINESS_UPGRADING_FIRMWARE,
		TOBII_DEVICE_READINESS_WAITING_FOR_DISPLAY_AREA,
		TOBII_DEVICE_READINESS_WAITING_FOR_CALIBRATION,
		TOBII_DEVICE_READINESS_CALIBRATING,
		TOBII_DEVICE_READINESS_READY,
		TOBII_DEVICE_READINESS_PAUSED,
		TOBII_DEVICE_READINESS_MALFUNCTIONING,
	}

	/// <summary>
	/// Explicit values 1 and 2; zero is not a member.
	/// </summary>
	public enum tobii_field_of_use_t { TOBII_FIELD_OF_USE_INTERACTIVE = 1, TOBII_FIELD_OF_USE_ANALYTICAL = 2 }

	[StructLayout(LayoutKind.Sequential)]
	public struct tobii_vector2_t { public float x; public float y; }

	/// <summary>
	/// Sequential layout: an 8-byte timestamp, an int-sized validity, then two floats.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct tobii_gaze_point_t
	{
		public long timestamp_us;
		public tobii_validity_t validity;
		public tobii_vector2_t position;
	}

	/// <summary>
	/// The head of a notification; its value union is not read.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct tobii_notification_t
	{
		/// <summary>
		/// Only the first two int fields are declared, enough to read the notification's type and
		/// value kind through the callback's ref.
		/// </summary>
		public int type;
		public int value_type;
	}

	/// <summary>
	/// ByValTStr with CharSet.Ansi embeds each string as a fixed array of SizeConst chars, so the
	/// sizes fix every field's offset; reading stops at the first null.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
	public struct tobii_device_info_t
	{
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string serial_number;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string model;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string generation;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string firmware_version;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string integration_id;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string hw_calibration_version;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string hw_calibration_date;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string lot_id;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string integration_type;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string runtime_build_version;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
	public struct tobii_enumerated_device_t
	{
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string url;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string serial_number;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string model;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string generation;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string firmware_version;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string integration;
		/// <summary>
		/// An int-sized enum after the six fixed strings.
		/// </summary>
		public tobii_device_readiness_t device_readiness;
	}

	/// <summary>
	/// A log sink for the api; null leaves logging to the library.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public class tobii_custom_log_t
	{
		/// <summary>
		/// As a class it is marshalled by reference, so api_create receives a pointer to these two
		/// fields, or a null pointer when the argument is null.
		/// </summary>
		public IntPtr log_context;
		/// <summary>
		/// Marshalled as a function pointer; the instance holding it has to stay reachable as long
		/// as the library may log through it.
		/// </summary>
		public tobii_log_func_t log_func;
	}

	/// <summary>
	/// Each message's text is copied into a managed string for the call.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	public delegate void tobii_log_func_t(IntPtr log_context, int level, [MarshalAs(UnmanagedType.LPStr)] string text);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	public delegate void tobii_device_list_change_callback_t([MarshalAs(UnmanagedType.LPStr)] string url, tobii_device_list_change_type_t type, tobii_device_readiness_t readiness, long timestamp_us);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	public delegate void tobii_notifications_callback_t(ref tobii_notification_t notification);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	public delegate void tobii_gaze_point_callback_t(ref tobii_gaze_point_t gaze_point);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	public delegate void tobii_user_presence_callback_t(tobii_user_presence_status_t status, long timestamp_us);

	/// <summary>
	/// P/Invoke to the stream-engine library. The callbacks' trailing user-data argument is
	/// passed as zero and left off the delegates, which cdecl allows.
	/// </summary>
	internal static class NativeMethods
	{
		/// <summary>
		/// Given without extension; the loader adds .dll when resolving it.
		/// </summary>
		private const string Dll = "tobii_stream_engine";

		/// <summary>
		/// These private receivers keep the user_data argument, which the enumeration wrappers pass
		/// explicitly as zero.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate void tobii_url_receiver_t(IntPtr url, IntPtr user_data);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate void tobii_enumerated_device_receiver_t(ref tobii_enumerated_device_t device, IntPtr user_data);

		/// <summary>
		/// Private so callers cannot pass a custom allocator; the wrapper always passes IntPtr.Zero
		/// for it.
		/// </summary>
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "tobii_api_create")]
		private static extern tobii_error_t api_create(out IntPtr api, IntPtr custom_alloc, tobii_custom_log_t custom_log);

		internal static tobii_error_t tobii_api_create(out IntPtr api, tobii_custom_log_t custom_log)
			=> api_create(out api, IntPtr.Zero, custom_log);

		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
		internal static extern tobii_error_t tobii_api_destroy(IntPtr api);

		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
		internal static extern tobii_error_t tobii_engine_create(IntPtr api, out IntPtr engine);

		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
		internal static extern tobii_error_t tobii_engine_destroy(IntPtr engine);

		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "tobii_enumerate_devices")]
		private static extern tobii_error_t enumerate_devices(IntPtr engine, tobii_enumerated_device_receiver_t receiver, IntPtr user_data);

		/// <summary>
		/// The list is read right after the native call returns, so it holds the devices given to
		/// the receiver before then; devices is set even when result is an error.
		/// </summary>
		internal static tobii_error_t tobii_enumerate_devices(IntPtr engine, out List<tobii_enumerated_device_t> devices)
		{
			var list = new List<tobii_enumerated_device_t>();
			tobii_enumerated_device_receiver_t receiver = (ref tobii_enumerated_device_t d, IntPtr _) => list.Add(d);
			var result = enumerate_devices(engine, receiver, IntPtr.Zero);
			// Keeps the receiver reachable until the native call has returned, so it is not
			// collected while its function pointer is in use.
			GC.KeepAlive(receiver);
			devices = list;
			return result;
		}

		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "tobii_enumerate_local_device_urls")]
		private static extern tobii_error_t enumerate_local_device_urls(IntPtr api, tobii_url_receiver_t receiver, IntPtr user_data);

		internal static tobii_error_t tobii_enumerate_local_device_urls(IntPtr api, out List<string> urls)
		{
			var list = new List<string>();
			// Each url is copied into a managed string inside the callback, so the native pointer
			// is not kept.
			tobii_url_receiver_t receiver = (url, _) => list.Add(Marshal.PtrToStringAnsi(url));
			var result = enumerate_local_device_urls(api, receiver, IntPtr.Zero);
			GC.KeepAlive(receiver);
			urls = list;
			return result;
		}

		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "tobii_device_create")]
		private static extern tobii_error_t device_create(IntPtr api, [MarshalAs(UnmanagedType.LPStr)] string url, tobii_field_of_use_t field_of_use, out IntPtr device);

		/// <summary>
		/// Always opens the device for interactive use.
		/// </summary>
		internal static tobii_error_t tobii_device_create(IntPtr api, string url, out IntPtr device)
			=> device_create(api, url, tobii_field_of_use_t.TOBII_FIELD_OF_USE_INTERACTIVE, out device);

		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
		internal static extern tobii_error_t tobii_device_destroy(IntPtr device);

		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
		internal static extern tobii_error_t tobii_get_device_info(IntPtr device, out tobii_device_info_t device_info);

		/// <summary>
		/// The library can call a subscribed delegate after subscribe returns, so the caller has to
		/// keep it in a field; user_data defaults to zero.
		/// </summary>
		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
		internal static extern tobii_error_t tobii_device_list_change_subscribe(IntPtr engine, tobii_device_list_change_callback_t callback, IntPtr user_data = default);

		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
		internal static extern tobii_error_t tobii_device_list_change_unsubscribe(IntPtr engine);

		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
		internal static extern tobii_error_t tobii_notifications_subscribe(IntPtr device, tobii_notifications_callback_t callback, IntPtr user_data = default);

		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
		internal static extern tobii_error_t tobii_notifications_unsubscribe(IntPtr device);

		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
		internal static extern tobii_error_t tobii_gaze_point_subscribe(IntPtr device, tobii_gaze_point_callback_t callback, IntPtr user_data = default);

		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
		internal static extern tobii_error_t tobii_gaze_point_unsubscribe(IntPtr device);

		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
		internal static extern tobii_error_t tobii_user_presence_subscribe(IntPtr device, tobii_user_presence_callback_t callback, IntPtr user_data = default);

		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
		internal static extern tobii_error_t tobii_user_presence_unsubscribe(IntPtr device);

		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "tobii_wait_for_callbacks")]
		private static extern tobii_error_t wait_for_callbacks(IntPtr engine, int device_count, IntPtr[] devices);

		/// <summary>
		/// The device count comes from the array, so an empty array passes zero.
		/// </summary>
		internal static tobii_error_t tobii_wait_for_callbacks(IntPtr engine, IntPtr[] devices)
			=> wait_for_callbacks(engine, devices.Length, devices);

		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
		internal static extern tobii_error_t tobii_device_process_callbacks(IntPtr device);

		[DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
		internal static extern tobii_error_t tobii_device_reconnect(IntPtr device);
	}
}
