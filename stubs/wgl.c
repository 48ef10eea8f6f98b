/* Plain stand-in for Windows' gdi32.dll, opengl32.dll and glew32.dll, one library under the three
 * names (see README.md): only what src/Wgl.cs calls, keeping handles and drawing nothing. */
#include <errno.h>
#include <stdint.h>
#include <string.h>

#define PFD_SUPPORT_OPENGL 0x20
#define MAX_HANDLES 16

/* the head of the 40-byte PIXELFORMATDESCRIPTOR */
typedef struct { unsigned short n_size, n_version; unsigned int dw_flags; } pixel_format_descriptor;

static void *formatted[MAX_HANDLES]; /* the device contexts that have a pixel format */
static int live[MAX_HANDLES]; /* context handle i + 1 is live */
static void *current;

static int has_format(void *hdc)
{
	for (int i = 0; hdc && i < MAX_HANDLES; i++)
		if (formatted[i] == hdc)
			return 1;
	return 0;
}

static int is_live(void *context)
{
	intptr_t i = (intptr_t)context - 1;
	return i >= 0 && i < MAX_HANDLES && live[i];
}

int ChoosePixelFormat(void *hdc, const pixel_format_descriptor *pfd)
{
	if (!hdc || !pfd || pfd->n_size != 40 || !(pfd->dw_flags & PFD_SUPPORT_OPENGL)) {
		errno = EINVAL;
		return 0;
	}
	return 1;
}

int SetPixelFormat(void *hdc, int format, const pixel_format_descriptor *pfd)
{
	for (int i = 0; hdc && format == 1 && i < MAX_HANDLES; i++) {
		if (formatted[i] == hdc || !formatted[i]) {
			formatted[i] = hdc;
			return 1;
		}
	}
	errno = EINVAL;
	return 0;
}

void *wglCreateContext(void *hdc)
{
	for (int i = 0; has_format(hdc) && i < MAX_HANDLES; i++) {
		if (!live[i]) {
			live[i] = 1;
			return (void *)(intptr_t)(i + 1);
		}
	}
	return NULL;
}

void wglDeleteContext(void *context)
{
	if (is_live(context))
		live[(intptr_t)context - 1] = 0;
	if (current == context)
		current = NULL;
}

void wglMakeCurrent(void *hdc, void *context)
{
	current = is_live(context) ? context : NULL;
}

static void *create_context_attribs(void *hdc, void *share, const int *attribs)
{
	return !share || is_live(share) ? wglCreateContext(hdc) : NULL;
}

void *wglGetProcAddress(const char *name)
{
	return name && !strcmp(name, "wglCreateContextAttribsARB") ? (void *)create_context_attribs : NULL;
}

unsigned glewInit(void)
{
	return current ? 0 : 1;
}

int SwapBuffers(void *hdc)
{
	if (has_format(hdc))
		return 1;
	errno = EINVAL;
	return 0;
}
