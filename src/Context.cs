/*
 * Declares static bindings into the native toolkit library that create and delete a GL context,
 * query its stream type, data bounds and corridor mode, map spherical coordinates, and read the
 * last error text. Contexts are plain int ids, and kInvalidId marks one that does not exist. The
 * public get_last_error_details overload wraps the raw export: it lends native code an unmanaged
 * buffer, reads back the reported length and copies that many bytes into a managed string.
 */
using System;
using System.Runtime.InteropServices;

namespace ImExTkDotNet
{
	public class Context
	{
		/// <summary>
		/// Sentinel id; VideoStream rejects a context equal to its own -1 constant.
		/// </summary>
		public const int kInvalidId = -1;

		[DllImport("ImExTk.dll", EntryPoint = "dranetia_imextk_get_stream_optimized_type")]
		public static extern Result dranetia_imextk_get_stream_optimized_type(int c, out StreamOptimizedType type);


		[DllImport("ImExTk.dll", EntryPoint = "dranetia_imextk_gl_create_context")]
		public static extern Result gl_create_context(out int c, StreamOptimizedType type, StreamImageFormat format);

		[DllImport("ImExTk.dll", EntryPoint = "dranetia_imextk_gl_delete_context")]
		public static extern Result gl_delete_context(int c);


		[DllImport("ImExTk.dll", EntryPoint = "dranetia_imextk_get_data_bounds")]
		public static extern Result get_data_bounds(int c,
			out float pPanRadians, out float pTiltRadians, out float pAngularWidth, out float pAngularHeight);

		[DllImport("ImExTk.dll", EntryPoint = "dranetia_imextk_map_spherical_coordinates")]
		public static extern Result map_spherical_coordinates(float panRadians,
			float tiltRadians, float originPanRadians, float originTiltRadians,
			out float pGlobalPanRadians, out float pGlobalTiltRadians);

		[DllImport("ImExTk.dll", EntryPoint = "dranetia_imextk_get_corridor_mode")]
		public static extern Result get_corridor_mode(int c, out bool pCorridorMode);


		/// <summary>
		/// Raw form: native code writes into the given buffer, no more than its stated capacity,
		/// and reports how many bytes it wrote.
		/// </summary>
		[DllImport("ImExTk.dll", EntryPoint = "dranetia_imextk_get_last_error_details")]
		static extern Result get_last_error_details(int c,
			IntPtr errorStringBuffer, int errorStringBufferLength, out int pErrorStringLength);

		public static Result get_last_error_details(int c, out string errorString)
		{
			// The same 1000 is passed as the capacity below, so the two must be changed together.
			IntPtr errorBuffer = Marshal.AllocHGlobal(1000);
			int byteCount;
			get_last_error_details(c, errorBuffer, 1000, out byteCount);
			// Copies exactly byteCount bytes as ANSI text, so the buffer needs no terminating
			// zero.
			errorString = Marshal.PtrToStringAnsi(errorBuffer, byteCount);
			// PtrToStringAnsi has already copied the bytes into a managed string, so the buffer
			// can be freed here.
			Marshal.FreeHGlobal(errorBuffer);
			return Result.NO_ERROR;
		}
	}
}
