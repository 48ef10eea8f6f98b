/*
 * Renders small views of a known frame and checks pixels, steering, zoom, PTZ limits, coordinate
 * conversion and overlays. xunit builds a new instance for each test. The constructor gives each
 * test its own context, a stream with a filled frame, and a 4 x 2 view generator. Dispose deletes
 * them in reverse order.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;
using static ImExTkDotNet.Result;
using static ImExTkDotNet.ViewGenerator;

namespace ImExTkDotNet.Tests
{
	public class ViewGeneratorTests : IDisposable
	{
		int c = VideoStreamTests.NewContext(), v;
		VideoStream stream;

		// A 4 x 2 view of a 4 x 4 BGRA frame spread over 90 x 90 degrees, byte k of the frame holding k.
		public ViewGeneratorTests()
		{
			stream = VideoStreamTests.Create(c, new[] { VideoStream.CUBEFACE.kMosaic }, "width=90 height=90");
			stream.gl_getFrameBuffer(VideoStream.CUBEFACE.kMosaic, out IntPtr frame, out _, out _);
			// The 4 x 4 BGRA frame is 64 bytes. Frame pixel (x, y) starts at byte 16y + 4x and
			// holds B, G, R and A as that number plus 0, 1, 2 and 3.
			Marshal.Copy(Enumerable.Range(0, 64).Select(k => (byte)k).ToArray(), 0, frame, 64);
			stream.gl_releaseFrameBuffer(VideoStream.CUBEFACE.kMosaic, frame);
			gl_create_view_generator(c, ViewType.IMMERSIVE, out v);
			gl_resize_view(v, 4, 2);
		}

		public void Dispose()
		{
			gl_delete_view_generator(v);
			stream.gl_deleteVideoStream();
			Context.gl_delete_context(c);
		}

		// Pixel (x, y) of the rendered view, as 0xAARRGGBB.
		uint Pixel(int x, int y)
		{
			// 40 bytes hold two rows at a 20-byte stride, which leaves 4 spare bytes after each
			// row's 16 pixel bytes.
			IntPtr buffer = Marshal.AllocHGlobal(40);
			Assert.Equal(NO_ERROR, gl_render_to_buffer(v, buffer, 20));
			var pixel = (uint)Marshal.ReadInt32(buffer, y * 20 + x * 4);
			Marshal.FreeHGlobal(buffer);
			return pixel;
		}

		[Fact]
		public void RendersTheFrameAndLetterboxingAndIsDeleted()
		{
			set_letterboxing_color(v, 10, 20, 30);
			set_view_angle(v, MathF.PI / 4, 0);
			// Frame pixel (2, 1) starts at byte 24 (0x18). B 0x18, G 0x19 and R 0x1A read back as
			// 0x..1A1918, and the alpha comes back as 0xFF.
			Assert.Equal(0xFF1A1918u, Pixel(0, 0)); // frame pixel (2, 1)
			Assert.Equal(0xFF2E2D2Cu, Pixel(1, 1)); // frame pixel (3, 2)
			// A view pixel outside the data shows the letterboxing color: red 10, green 20 and
			// blue 30 appear as 0x0A141E.
			Assert.Equal(0xFF0A141Eu, Pixel(2, 0));
			Assert.Equal(NO_ERROR, gl_render_direct(v));
			Assert.Equal(NO_ERROR, gl_delete_view_generator(v));
			Assert.Equal(ERR_UNKNOWN_OBJECT, gl_render_direct(v));
		}

		[Fact]
		public void SteersZoomsLimitsAndTiltsTheView()
		{
			set_camera_tilt(v, MathF.PI / 8);
			// Frame pixel (1, 2) starts at byte 36 (0x24), which gives 0x262524.
			Assert.Equal(0xFF262524u, Pixel(1, 0)); // frame pixel (1, 2)
			set_zoom(v, 2);
			get_zoom(v, out float zoom);
			Assert.Equal(2, zoom);
			set_ptz_limit_options(v, PtzLimitMode.LIMIT_VIEW_CENTER, true, false, false);
			// The data spans ±45° (±0.785 rad) around pan 0, so a view center at pan 1 rad is
			// refused.
			Assert.Equal(ERR_OUT_OF_BOUNDS_ARGS, set_view_angle(v, 1, 0));
			get_ptz_limit_options(v, out PtzLimitMode mode, out bool zoomIn, out bool zoomOut, out bool panTilt);
			Assert.Equal((PtzLimitMode.LIMIT_VIEW_CENTER, true, false, false), (mode, zoomIn, zoomOut, panTilt));
			// The whole 45 x 22.5 degree view within the 90 x 90 degrees of data.
			set_ptz_limit_options(v, PtzLimitMode.LIMIT_VIEW_EDGE, false, false, true);
			set_view_angle(v, 1, 1);
			get_view_angle(v, out float pan, out float tilt);
			// The view is clamped so that its edges meet the data's edges. Pan is π/4 − π/8 = π/8
			// and tilt is π/4 − π/16 ≈ 0.589.
			Assert.Equal(new[] { Math.PI / 8, 0.589 }, new double[] { pan, tilt }, new Near());
		}

		[Fact]
		public void SizesTheViewAndConvertsCoordinates()
		{
			gl_resize_view(v, 8, 4);
			get_view_size(v, out int width, out int height);
			Assert.Equal((8, 4), (width, height));
			view_to_spherical(v, 0, 0, out float pan, out float tilt);
			Assert.Equal(new[] { -0.6872, 0.2945 }, new double[] { pan, tilt }, new Near());
			// x = 8 is one past the 8-pixel width.
			Assert.Equal(ERR_OUT_OF_BOUNDS_ARGS, view_to_spherical(v, 8, 0, out pan, out tilt));
			set_view_angle(v, 3, 0);
			spherical_to_view(v, -3, 0, out int x, out int y);
			// Wrapped by 2π, pan -3 lies about 0.28 rad from the view center at 3, so it maps
			// inside the view. Pan 0, about 3 rad away, falls outside it.
			Assert.Equal((5, 2), (x, y));
			Assert.Equal(ERR_OUT_OF_BOUNDS_ARGS, spherical_to_view(v, 0, 0, out x, out y));
		}

		[Fact]
		public void OverlaysBitmapsAndKeepsTheLetterboxingColor()
		{
			set_letterboxing_color(v, 1, 2, 3);
			get_letterboxing_color(v, out byte red, out byte green, out byte blue);
			Assert.Equal((1, 2, 3), (red, green, blue));
			IntPtr bitmap = Marshal.AllocHGlobal(8);
			// A 2 x 1 BGRA bitmap. The first pixel has alpha 0, and the second is opaque with B 7,
			// G 8 and R 9.
			Marshal.Copy(new byte[] { 9, 9, 9, 0, 7, 8, 9, 255 }, 0, bitmap, 8);
			// A bitmap 2 wide placed at x = 3 would overrun the 4-pixel-wide view.
			Assert.Equal(ERR_OUT_OF_BOUNDS_ARGS, add_bitmap_to_overlay(v, 3, 0, 2, 1, bitmap));
			Assert.Equal(NO_ERROR, add_bitmap_to_overlay(v, 2, 1, 2, 1, bitmap));
			Marshal.FreeHGlobal(bitmap);
			set_view_angle(v, MathF.PI / 2, 0);
			// Turned to π/2, this pixel lies beyond the data. The transparent bitmap pixel lets
			// the letterboxing color show, while the opaque one gives 0xFF090807.
			Assert.Equal(0xFF010203u, Pixel(2, 1));
			Assert.Equal(0xFF090807u, Pixel(3, 1));
		}
	}
}
