/*
 * Tests VideoStream creation, layout updates, the hand-off of frame buffers, and argument checks.
 * NewContext and Create are helpers that ContextTests and ViewGeneratorTests also use. Each test
 * deletes its stream before deleting its context.
 */
using System;
using System.Collections.Generic;
using Xunit;
using static ImExTkDotNet.Result;
using static ImExTkDotNet.VideoStream.CUBEFACE;

namespace ImExTkDotNet.Tests
{
	public class VideoStreamTests
	{
		internal static int NewContext(StreamImageFormat format = StreamImageFormat.IMEXTK_BGRA)
		{
			Assert.Equal(NO_ERROR, Context.gl_create_context(out int c, StreamOptimizedType.OPTIMIZED_AUTOMATIC, format));
			return c;
		}

		internal static VideoStream Create(int c, VideoStream.CUBEFACE[] faces, params string[] layouts)
		{
			// Gives each face the size 4. The same list serves as both widths and heights, so
			// every face is 4 x 4 and the lists match the faces in length.
			var sizes = new List<int>(Array.ConvertAll(faces, f => 4));
			return new VideoStream(c, new List<VideoStream.CUBEFACE>(faces), new List<string>(layouts), sizes, sizes, 1);
		}

		[Fact]
		public void CreatesCubeFacesUpdatesOneAndDeletesThem()
		{
			int c = NewContext();
			var stream = Create(c, new[] { kFront, kBack }, "width=90 height=90", "pan=180 width=90 height=90");
			stream.gl_updateStreamLayout(kFront, "width=180", 8, 4);
			Context.get_data_bounds(c, out float pan, out float tilt, out float width, out float height);
			Assert.Equal(new[] { 0, 0, Math.PI, Math.PI }, new double[] { pan, tilt, width, height }, new Near());
			stream.gl_deleteVideoStream();
			// After the stream is deleted, the context has no data bounds left to report, so the
			// call gives ERR_UNKNOWN_OBJECT.
			Assert.Equal(ERR_UNKNOWN_OBJECT, Context.get_data_bounds(c, out pan, out tilt, out width, out height));
			Context.gl_delete_context(c);
		}

		[Fact]
		public void FeedsFramesThroughItsFrameBuffers()
		{
			int c = NewContext(StreamImageFormat.IMEXTK_I420);
			var stream = Create(c, new[] { kMosaic }, "width=360");
			stream.gl_getFrameBuffer(kMosaic, out IntPtr y, out IntPtr u, out IntPtr v);
			// For a 4 x 4 I420 frame the planes are contiguous: 16 Y bytes, then 4 U bytes (2 x
			// 2), then V.
			Assert.Equal((16L, 4L), ((long)u - (long)y, (long)v - (long)u));
			// Asking for a face's buffer a second time before releasing it throws an exception.
			Assert.Throws<Exception>(() => stream.gl_getFrameBuffer(kMosaic, out _, out _, out _));
			stream.gl_releaseFrameBuffer(kMosaic, y, false);
			// After a release with false, the next get returns the same buffer address.
			stream.gl_getFrameBuffer(kMosaic, out IntPtr again, out u, out v);
			Assert.Equal(y, again);
			stream.gl_releaseFrameBuffer(kMosaic, again);
			stream.gl_deleteVideoStream();
			Context.gl_delete_context(c);
		}

		[Fact]
		public void ChecksItsArguments()
		{
			var faces = new[] { kFront };
			// Both calls are rejected with ArgumentException before any stream exists. The first
			// uses kInvalidId as the context, and the second passes two layouts for a single face.
			Assert.Throws<ArgumentException>(() => Create(Context.kInvalidId, faces, "width=90"));
			Assert.Throws<ArgumentException>(() => Create(0, faces, "width=90", "width=90"));
			int c = NewContext();
			var e = Assert.Throws<Exception>(() => Create(c, faces, ""));
			// The message joins the face, the result code and the native error detail, separated
			// by a newline.
			Assert.Contains("kFront: ERR_INVALID_ARGS\ndranetia_imextk_gl_create_video_stream: empty layout", e.Message);
			var stream = Create(c, faces, "width=90");
			// kBack is not one of this stream's faces, so every call that names it throws.
			Assert.Throws<ArgumentException>(() => stream.gl_updateStreamLayout(kBack, "width=90", 4, 4));
			Assert.Throws<ArgumentException>(() => stream.gl_getFrameBuffer(kBack, out _, out _, out _));
			Assert.Throws<ArgumentException>(() => stream.gl_releaseFrameBuffer(kBack, IntPtr.Zero));
			stream.gl_deleteVideoStream();
			Context.gl_delete_context(c);
		}
	}
}
