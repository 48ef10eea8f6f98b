/*
 * Checks the Wgl helpers: a context for each device-context handle, a second context made from the
 * first, a buffer swap, cleanup, and the Win32Exception raised for a zero handle.
 */
using System;
using System.ComponentModel;
using Xunit;

namespace ImExTkDotNet.Tests
{
	public class WglTests
	{
		[Fact]
		public void MakesSharesSwapsAndDeletesContexts()
		{
			var hdc = new IntPtr(0x1234);
			var context = Wgl.createOpenGlContext(hdc);
			Assert.NotEqual(IntPtr.Zero, context);
			// Passing the first context as the second argument yields a new, distinct context.
			var shared = Wgl.createOpenGlContext(new IntPtr(0x5678), context);
			Assert.NotEqual(IntPtr.Zero, shared);
			Assert.NotEqual(context, shared);
			Assert.True(Wgl.SwapBuffers(hdc));
			Wgl.wglMakeCurrent(hdc, IntPtr.Zero);
			Wgl.wglDeleteContext(shared);
			Wgl.wglDeleteContext(context);
		}

		[Fact]
		public void RaisesWin32Exceptions()
		{
			var e = Assert.Throws<Win32Exception>(() => Wgl.createOpenGlContext(IntPtr.Zero));
			Assert.Equal("ChoosePixelFormat failed", e.Message);
		}
	}
}
