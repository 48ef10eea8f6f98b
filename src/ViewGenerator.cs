/*
 * Declares static bindings to native view generators, which are created on a context with a view
 * type and then addressed by an int id. Through these calls a caller renders directly or into a
 * caller-provided BGRA buffer, and sets or reads pan and tilt, zoom, PTZ limit behaviour, view
 * size, camera tilt and letterboxing color. Other calls convert between view pixels and spherical
 * angles, or add a bitmap to the overlay. No state is kept on the managed side, and each call
 * returns the native Result for the caller to check.
 */
using System;
using System.Runtime.InteropServices;

namespace ImExTkDotNet
{
	public class ViewGenerator
	{
		/// <summary>
		/// Same -1 sentinel as Context.kInvalidId.
		/// </summary>
		public const int kInvalidId = -1;

		[DllImport("ImExTk.dll", EntryPoint = "dranetia_imextk_gl_create_view_generator")]
		public static extern Result gl_create_view_generator(int c, ViewType viewType, out int pViewGen);

		[DllImport("ImExTk.dll", EntryPoint = "dranetia_imextk_gl_delete_view_generator")]
		public static extern Result gl_delete_view_generator(int v);


		[DllImport("ImExTk.dll", EntryPoint = "dranetia_imextk_gl_render_direct")]
		public static extern Result gl_render_direct(int v);

		/// <summary>
		/// The buffer is unmanaged memory supplied by the caller and must stay valid for the
		/// duration of the call; rowStride is passed through unchanged.
		/// </summary>
		[DllImport("ImExTk.dll", EntryPoint = "dranetia_imextk_gl_render_to_buffer")]
		public static extern Result gl_render_to_buffer(int v,
			IntPtr imageBGRABuffer, int rowStride);


		/// <summary>
		/// Angles are in radians and are paired with get_view_angle, which reads them back.
		/// </summary>
		[DllImport("ImExTk.dll", EntryPoint = "dranetia_imextk_set_view_angle")]
		public static extern Result set_view_angle(int v, float panRadians, float tiltRadians);

		[DllImport("ImExTk.dll", EntryPoint = "dranetia_imextk_get_view_angle")]
		public static extern Result get_view_angle(int v, out float pPanRadians, out float pTiltRadians);


		[DllImport("ImExTk.dll", EntryPoint = "dranetia_imextk_set_ptz_limit_options")]
		public static extern Result set_ptz_limit_options(int v,
			PtzLimitMode mode, bool autoZoomIn, bool autoZoomOut, bool autoPanTilt);

		[DllImport("ImExTk.dll", EntryPoint = "dranetia_imextk_get_ptz_limit_options")]
		public static extern Result get_ptz_limit_options(int v,
			out PtzLimitMode pMode, out bool pAutoZoomIn, out bool pAutoZoomOut, out bool pAutoPanTilt);


		[DllImport("ImExTk.dll", EntryPoint = "dranetia_imextk_set_zoom")]
		public static extern Result set_zoom(int v, float zoom);

		[DllImport("ImExTk.dll", EntryPoint = "dranetia_imextk_get_zoom")]
		public static extern Result get_zoom(int v, out float pZoom);


		[DllImport("ImExTk.dll", EntryPoint = "dranetia_imextk_gl_resize_view")]
		public static extern Result gl_resize_view(int v, int width, int height);

		[DllImport("ImExTk.dll", EntryPoint = "dranetia_imextk_get_view_size")]
		public static extern Result get_view_size(int v, out int pWidth, out int pHeight);


		/// <summary>
		/// Results are whole pixels, so a round trip through view_to_spherical loses any sub-pixel
		/// part.
		/// </summary>
		[DllImport("ImExTk.dll", EntryPoint = "dranetia_imextk_spherical_to_view")]
		public static extern Result spherical_to_view(int v,
			float panRadians, float tiltRadians, out int pX, out int pY);

		[DllImport("ImExTk.dll", EntryPoint = "dranetia_imextk_view_to_spherical")]
		public static extern Result view_to_spherical(int v, int x, int y,
			out float pPanRadians, out float pTiltRadians);

		[DllImport("ImExTk.dll", EntryPoint = "dranetia_imextk_set_camera_tilt")]
		public static extern Result set_camera_tilt(int v, float tiltRadians);
		
		/// <summary>
		/// bmpData is a raw pointer, and the bitmap is placed at the given x and y offsets with the
		/// given pixel size.
		/// </summary>
		[DllImport("ImExTk.dll", EntryPoint = "dranetia_imextk_gl_add_bitmap_to_overlay")]
		public static extern Result add_bitmap_to_overlay(int v,
			uint xoffset, uint yoffset, uint pixelWidth, uint pixelHeight, IntPtr bmpData);
		
		/// <summary>
		/// Each channel is a byte from 0 to 255.
		/// </summary>
		[DllImport("ImExTk.dll", EntryPoint = "dranetia_imextk_set_letterboxing_color")]
		public static extern Result set_letterboxing_color(int v, byte red, byte green, byte blue);

		[DllImport("ImExTk.dll", EntryPoint = "dranetia_imextk_get_letterboxing_color")]
		public static extern Result get_letterboxing_color(int v,
			out byte red, out byte green, out byte blue);
	}
}
