/*
 * Covers the context calls: creating and deleting a context, reading the data bounds and corridor
 * mode that a stream's layout sets, mapping spherical coordinates, and reading the last error
 * text. Each test that creates a context or stream deletes it before returning. The assembly
 * attribute makes all tests in the assembly run one at a time.
 */
using System;
using System.Collections.Generic;
using Xunit;
using static ImExTkDotNet.Context;
using static ImExTkDotNet.Result;

// The native libraries keep one state for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ImExTkDotNet.Tests
{
	public class ContextTests
	{
		[Fact]
		public void CreatesContextOfItsOptimizedTypeAndDeletesIt()
		{
			Assert.Equal(NO_ERROR, gl_create_context(out int c, StreamOptimizedType.OPTIMIZED_PERFORMANCE, StreamImageFormat.IMEXTK_BGRA));
			Assert.Equal(NO_ERROR, dranetia_imextk_get_stream_optimized_type(c, out StreamOptimizedType type));
			Assert.Equal(StreamOptimizedType.OPTIMIZED_PERFORMANCE, type);
			Assert.Equal(NO_ERROR, gl_delete_context(c));
			// Once the context is deleted its id is unknown, so the same query that worked before
			// now reports ERR_UNKNOWN_OBJECT.
			Assert.Equal(ERR_UNKNOWN_OBJECT, dranetia_imextk_get_stream_optimized_type(c, out type));
		}

		[Fact]
		public void ReadsDataBoundsAndCorridorModeOfItsStream()
		{
			int c = VideoStreamTests.NewContext();
			var stream = VideoStreamTests.Create(c, new[] { VideoStream.CUBEFACE.kMosaic }, "pan=90 tilt=-10 width=180 height=90 corridor=1");
			Assert.Equal(NO_ERROR, get_data_bounds(c, out float pan, out float tilt, out float width, out float height));
			// Layout angles are given in degrees and come back in radians: 90 → π/2, -10 → -π/18,
			// 180 → π, 90 → π/2. Near compares them within 1e-4.
			Assert.Equal(new[] { Math.PI / 2, -Math.PI / 18, Math.PI, Math.PI / 2 }, new double[] { pan, tilt, width, height }, new Near());
			Assert.Equal(NO_ERROR, get_corridor_mode(c, out bool corridor));
			Assert.True(corridor);
			stream.gl_deleteVideoStream();
			gl_delete_context(c);
		}

		[Fact]
		public void MapsSphericalCoordinatesAroundTheOrigin()
		{
			// With the first two arguments zero, the third and fourth come back unchanged as pan
			// and tilt.
			Assert.Equal(NO_ERROR, map_spherical_coordinates(0, 0, 1, 0.5f, out float pan, out float tilt));
			Assert.Equal(new[] { 1, 0.5 }, new double[] { pan, tilt }, new Near());
			map_spherical_coordinates(MathF.PI / 2, 0, 0, 0.5f, out pan, out tilt);
			Assert.Equal(new[] { Math.PI / 2, 0 }, new double[] { pan, tilt }, new Near());
		}

		[Fact]
		public void GivesTheLastErrorDetails()
		{
			Assert.Equal(ERR_UNKNOWN_OBJECT, gl_delete_context(99));
			// The text names the native function and the reason, so it describes the failed delete
			// of id 99 just before.
			get_last_error_details(kInvalidId, out string details);
			Assert.Equal("dranetia_imextk_gl_delete_context: unknown or deleted id", details);
		}
	}

	/// <summary>
	/// Float results are compared within 1e-4. GetHashCode returns a constant so that two values
	/// Equals treats as near also share a hash.
	/// </summary>
	class Near : IEqualityComparer<double>
	{
		public bool Equals(double a, double b) => Math.Abs(a - b) < 1e-4;
		public int GetHashCode(double a) => 0;
	}
}
