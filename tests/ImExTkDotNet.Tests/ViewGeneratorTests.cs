using System;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;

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
			Marshal.Copy(Enumerable.Range(0, 64).Select(k => (byte)k).ToArray(), 0, frame, 64);
			stream.gl_releaseFrameBuffer(VideoStream.CUBEFACE.kMosaic, frame);
			Assert.Equal(Result.NO_ERROR, ViewGenerator.gl_create_view_generator(c, ViewType.IMMERSIVE, out v));
			ViewGenerator.gl_resize_view(v, 4, 2);
		}

		public void Dispose()
		{
			ViewGenerator.gl_delete_view_generator(v);
			stream.gl_deleteVideoStream();
			Context.gl_delete_context(c);
		}

		byte[] Render()
		{
			IntPtr buffer = Marshal.AllocHGlobal(2 * 20);
			Assert.Equal(Result.NO_ERROR, ViewGenerator.gl_render_to_buffer(v, buffer, 20));
			var pixels = new byte[40];
			Marshal.Copy(buffer, pixels, 0, 40);
			Marshal.FreeHGlobal(buffer);
			return pixels;
		}

		static byte[] Pixel(byte[] view, int x, int y) => view.Skip(y * 20 + x * 4).Take(4).ToArray();

		[Fact]
		public void RendersTheFrameAndLetterboxingAndIsDeleted()
		{
			ViewGenerator.set_letterboxing_color(v, 10, 20, 30);
			ViewGenerator.set_view_angle(v, (float)Math.PI / 4, 0);
			var view = Render();
			Assert.Equal(new byte[] { 24, 25, 26, 255 }, Pixel(view, 0, 0)); // frame pixel (2, 1)
			Assert.Equal(new byte[] { 44, 45, 46, 255 }, Pixel(view, 1, 1)); // frame pixel (3, 2)
			Assert.Equal(new byte[] { 30, 20, 10, 255 }, Pixel(view, 2, 0));
			Assert.Equal(Result.ERR_INVALID_ARGS, ViewGenerator.gl_render_to_buffer(v, IntPtr.Zero, 20));
			Assert.Equal(Result.NO_ERROR, ViewGenerator.gl_render_direct(v));
			Assert.Equal(Result.NO_ERROR, ViewGenerator.gl_delete_view_generator(v));
			Assert.Equal(Result.ERR_UNKNOWN_OBJECT, ViewGenerator.gl_render_direct(v));
		}

		[Fact]
		public void SteersZoomsLimitsAndTiltsTheView()
		{
			Assert.Equal(Result.ERR_INVALID_ARGS, ViewGenerator.set_zoom(v, 0));
			ViewGenerator.set_zoom(v, 2);
			ViewGenerator.get_zoom(v, out float zoom);
			Assert.Equal(2, zoom);
			ViewGenerator.set_zoom(v, 1);
			ViewGenerator.set_ptz_limit_options(v, PtzLimitMode.LIMIT_VIEW_CENTER, true, false, false);
			Assert.Equal(Result.ERR_OUT_OF_BOUNDS_ARGS, ViewGenerator.set_view_angle(v, 1, 0));
			ViewGenerator.get_ptz_limit_options(v, out PtzLimitMode mode, out bool zoomIn, out bool zoomOut, out bool panTilt);
			Assert.Equal((PtzLimitMode.LIMIT_VIEW_CENTER, true, false, false), (mode, zoomIn, zoomOut, panTilt));
			// The whole view within 90 x 90 degrees: a 90 x 45 degree view can only tilt.
			ViewGenerator.set_ptz_limit_options(v, PtzLimitMode.LIMIT_VIEW_EDGE, false, false, true);
			ViewGenerator.set_view_angle(v, 1, 1);
			ViewGenerator.get_view_angle(v, out float pan, out float tilt);
			Assert.Equal(new[] { 0, Math.PI / 8 }, new double[] { pan, tilt }, new Near());
			ViewGenerator.set_view_angle(v, 0, 0);
			ViewGenerator.set_camera_tilt(v, (float)Math.PI / 8);
			Assert.Equal(new byte[] { 36, 37, 38, 255 }, Pixel(Render(), 1, 0)); // frame pixel (1, 2)
		}

		[Fact]
		public void SizesTheViewAndConvertsCoordinates()
		{
			Assert.Equal(Result.ERR_INVALID_ARGS, ViewGenerator.gl_resize_view(v, 0, 4));
			ViewGenerator.gl_resize_view(v, 8, 4);
			ViewGenerator.get_view_size(v, out int width, out int height);
			Assert.Equal((8, 4), (width, height));
			ViewGenerator.view_to_spherical(v, 0, 0, out float pan, out float tilt);
			Assert.Equal(new[] { -0.6872, 0.2945 }, new double[] { pan, tilt }, new Near());
			Assert.Equal(Result.ERR_OUT_OF_BOUNDS_ARGS, ViewGenerator.view_to_spherical(v, 8, 0, out pan, out tilt));
			ViewGenerator.set_view_angle(v, 3, 0);
			ViewGenerator.spherical_to_view(v, -3, 0, out int x, out int y);
			Assert.Equal((5, 2), (x, y));
			Assert.Equal(Result.ERR_OUT_OF_BOUNDS_ARGS, ViewGenerator.spherical_to_view(v, 0, 0, out x, out y));
		}

		[Fact]
		public void OverlaysBitmapsAndKeepsTheLetterboxingColor()
		{
			ViewGenerator.set_letterboxing_color(v, 1, 2, 3);
			ViewGenerator.get_letterboxing_color(v, out byte red, out byte green, out byte blue);
			Assert.Equal((1, 2, 3), (red, green, blue));
			IntPtr bitmap = Marshal.AllocHGlobal(8);
			Marshal.Copy(new byte[] { 9, 9, 9, 0, 7, 8, 9, 255 }, 0, bitmap, 8);
			Assert.Equal(Result.ERR_OUT_OF_BOUNDS_ARGS, ViewGenerator.add_bitmap_to_overlay(v, 3, 0, 2, 1, bitmap));
			Assert.Equal(Result.NO_ERROR, ViewGenerator.add_bitmap_to_overlay(v, 2, 1, 2, 1, bitmap));
			Marshal.FreeHGlobal(bitmap);
			ViewGenerator.set_view_angle(v, (float)Math.PI / 2, 0);
			var view = Render();
			Assert.Equal(new byte[] { 3, 2, 1, 255 }, Pixel(view, 2, 1));
			Assert.Equal(new byte[] { 7, 8, 9, 255 }, Pixel(view, 3, 1));
			ViewGenerator.gl_resize_view(v, 4, 2);
			Assert.Equal(new byte[] { 3, 2, 1, 255 }, Pixel(Render(), 3, 1));
		}
	}
}
