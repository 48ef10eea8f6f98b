/* Plain stand-in for ImExTk.dll, the maker's native 360° video toolkit, a renderer (see README.md).
 * Only the dranetia_imextk_* entry points that src/ declares; it draws views on the CPU. */
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum { NO_ERROR, ERR_INVALID_ARGS, ERR_UNKNOWN_OBJECT, ERR_MEM_ALLOC, ERR_OPEN_GL_LIMITS_EXCEEDED,
	ERR_BUFFER_TOO_SHORT, ERR_UNKNOWN, ERR_CAMERA_VERSION, ERR_OUT_OF_BOUNDS_ARGS };
enum { IMEXTK_BGRA, IMEXTK_I420 };
enum { LIMIT_NONE, LIMIT_VIEW_EDGE, LIMIT_VIEW_CENTER };

#define MAX_OBJECTS 16
#define MAX_BUFFERS 8
#define MAX_SIZE 16384
#define DEG ((float)M_PI / 180)

/* a failure: records a message that names the call and the reason */
#define FAIL(result, reason) fail(result, __func__, reason)
#define NOT_NULL(p) if (!(p)) return FAIL(ERR_INVALID_ARGS, "null pointer")
#define FIND(table, id) if (id < 0 || id >= MAX_OBJECTS || !table[id].used) \
	return FAIL(ERR_UNKNOWN_OBJECT, "unknown or deleted id")
#define NEW(table, id) for (id = 0; id < MAX_OBJECTS && table[id].used; id++) {} \
	if (id == MAX_OBJECTS) return FAIL(ERR_OPEN_GL_LIMITS_EXCEEDED, "the " #table " table is full")

typedef struct { float pan, tilt, width, height; int corridor; } layout;

static struct { int used, type, format; } contexts[MAX_OBJECTS];

static struct {
	int used, c, format, width, height, num_buffers, current;
	layout bounds;
	unsigned char *buffers[MAX_BUFFERS];
	int held[MAX_BUFFERS];
} streams[MAX_OBJECTS];

static struct {
	int used, c, type, width, height, mode, auto_zoom_in, auto_zoom_out, auto_pan_tilt;
	float pan, tilt, zoom, camera_tilt;
	unsigned char letterboxing[3], *overlay; /* letterboxing as B, G, R */
} views[MAX_OBJECTS];

static char last_error[256];

static int fail(int result, const char *call, const char *reason)
{
	snprintf(last_error, sizeof last_error, "%s: %s", call, reason);
	return result;
}

int dranetia_imextk_get_last_error_details(int c, char *buffer, int buffer_length, int *length)
{
	NOT_NULL(buffer && length && buffer_length >= 0);
	*length = (int)strlen(last_error) < buffer_length ? (int)strlen(last_error) : buffer_length;
	memcpy(buffer, last_error, *length);
	return NO_ERROR;
}

int dranetia_imextk_gl_create_context(int *c, int type, int format)
{
	int i;
	if (type < 0 || type > 2 || format < IMEXTK_BGRA || format > IMEXTK_I420)
		return FAIL(ERR_INVALID_ARGS, "type or format out of range");
	NEW(contexts, i);
	contexts[i].used = 1;
	contexts[i].type = type;
	contexts[i].format = format;
	*c = i;
	return NO_ERROR;
}

int dranetia_imextk_gl_delete_context(int c)
{
	FIND(contexts, c);
	contexts[c].used = 0;
	return NO_ERROR;
}

int dranetia_imextk_get_stream_optimized_type(int c, int *type)
{
	FIND(contexts, c);
	*type = contexts[c].type;
	return NO_ERROR;
}

/* the context's first live stream, or -1 */
static int first_stream(int c)
{
	for (int s = 0; s < MAX_OBJECTS; s++)
		if (streams[s].used && streams[s].c == c)
			return s;
	return -1;
}

#define FIRST_STREAM(c, s) int s = first_stream(c); \
	if (s < 0) return FAIL(ERR_UNKNOWN_OBJECT, "no video stream")

int dranetia_imextk_get_data_bounds(int c, float *pan, float *tilt, float *width, float *height)
{
	FIND(contexts, c);
	FIRST_STREAM(c, s);
	*pan = streams[s].bounds.pan;
	*tilt = streams[s].bounds.tilt;
	*width = streams[s].bounds.width;
	*height = streams[s].bounds.height;
	return NO_ERROR;
}

int dranetia_imextk_get_corridor_mode(int c, int *corridor)
{
	FIND(contexts, c);
	FIRST_STREAM(c, s);
	*corridor = streams[s].bounds.corridor;
	return NO_ERROR;
}

int dranetia_imextk_map_spherical_coordinates(float pan, float tilt, float origin_pan, float origin_tilt,
	float *global_pan, float *global_tilt)
{
	float x = cosf(tilt) * sinf(pan), y = sinf(tilt), z = cosf(tilt) * cosf(pan);
	float y1 = y * cosf(origin_tilt) + z * sinf(origin_tilt), z1 = z * cosf(origin_tilt) - y * sinf(origin_tilt);
	float x2 = x * cosf(origin_pan) + z1 * sinf(origin_pan), z2 = z1 * cosf(origin_pan) - x * sinf(origin_pan);
	*global_pan = atan2f(x2, z2);
	*global_tilt = asinf(fmaxf(-1, fminf(y1, 1)));
	return NO_ERROR;
}

/* an SEI payload type or size: bytes of 0xFF, then the last one; -1 past the end */
static int sei_value(const unsigned char *p, int n, int *i)
{
	int value = 0;
	while (*i < n && p[*i] == 0xff)
		value += p[(*i)++];
	return *i < n ? value + p[(*i)++] : -1;
}

int dranetia_imextk_extract_metadata_from_H264(const unsigned char *nal, int nal_length,
	char *layout_buffer, int layout_buffer_length, int *layout_length,
	char *osd_buffer, int osd_buffer_length, int *osd_length)
{
	NOT_NULL(nal && nal_length > 0);
	*layout_length = *osd_length = 0;
	int start = nal_length > 3 && !nal[0] && !nal[1] ? (nal[2] == 1 ? 3 : !nal[2] && nal[3] == 1 ? 4 : 0) : 0;
	if (start >= nal_length || (nal[start] & 0x1f) != 6)
		return NO_ERROR;

	/* the first user_data_unregistered message is the layout data, the second the OSD data */
	const unsigned char *data[2] = { NULL, NULL };
	int i = start + 1, found = 0, lengths[2] = { 0, 0 };
	while (i < nal_length && !(i == nal_length - 1 && nal[i] == 0x80)) {
		int type = sei_value(nal, nal_length, &i), size = sei_value(nal, nal_length, &i);
		if (type < 0 || size < 0 || size > nal_length - i || (type == 5 && size < 16))
			return FAIL(ERR_INVALID_ARGS, "SEI message past the end");
		if (type == 5 && found < 2) {
			data[found] = nal + i + 16;
			lengths[found++] = size - 16;
		}
		i += size;
	}
	*layout_length = lengths[0];
	*osd_length = lengths[1];
	if (lengths[0] > layout_buffer_length || lengths[1] > osd_buffer_length)
		return FAIL(ERR_BUFFER_TOO_SHORT, "metadata buffer too short");
	memcpy(layout_buffer, data[0], lengths[0]);
	memcpy(osd_buffer, data[1], lengths[1]);
	return NO_ERROR;
}

/* a layout description: key=value words, angles in degrees; a missing key takes the full sphere */
static int parse_layout(const char *text, layout *bounds)
{
	static const char *keys[] = { "pan", "tilt", "width", "height", "corridor" };
	float values[] = { 0, 0, 360, 180, 0 }, value;
	char key[16];
	int n, words = 0;
	for (; text && sscanf(text, " %15[^= ]=%f%n", key, &value, &n) == 2; text += n, words++)
		for (int k = 0; k < 5; k++)
			if (!strcmp(key, keys[k]))
				values[k] = value;
	*bounds = (layout){ values[0] * DEG, values[1] * DEG, values[2] * DEG, values[3] * DEG, values[4] != 0 };
	return words > 0 && bounds->width > 0 && bounds->height > 0;
}

/* sets a stream's layout and size, and makes its frame buffers anew */
static int set_layout(int s, const char *call, const char *text, unsigned width, unsigned height)
{
	layout bounds;
	if (!parse_layout(text, &bounds))
		return fail(ERR_INVALID_ARGS, call, "empty layout");
	if (!width || !height || width > MAX_SIZE || height > MAX_SIZE)
		return fail(ERR_INVALID_ARGS, call, "stream size out of range");
	size_t size = streams[s].format == IMEXTK_I420
		? (size_t)width * height + 2 * (size_t)((width + 1) / 2) * ((height + 1) / 2)
		: (size_t)width * height * 4;
	for (int i = 0; i < streams[s].num_buffers; i++) {
		free(streams[s].buffers[i]);
		streams[s].held[i] = 0;
		if (!(streams[s].buffers[i] = calloc(size, 1)))
			return fail(ERR_MEM_ALLOC, call, "no memory");
	}
	streams[s].bounds = bounds;
	streams[s].width = width;
	streams[s].height = height;
	streams[s].current = -1;
	return NO_ERROR;
}

int dranetia_imextk_gl_delete_video_stream(int s)
{
	FIND(streams, s);
	for (int i = 0; i < streams[s].num_buffers; i++)
		free(streams[s].buffers[i]);
	memset(&streams[s], 0, sizeof streams[s]);
	return NO_ERROR;
}

int dranetia_imextk_gl_create_video_stream(int c, int *s, const char *text,
	unsigned width, unsigned height, unsigned num_buffers)
{
	int i, result;
	FIND(contexts, c);
	if (num_buffers < 1 || num_buffers > MAX_BUFFERS)
		return FAIL(ERR_INVALID_ARGS, "buffer count out of range");
	NEW(streams, i);
	memset(&streams[i], 0, sizeof streams[i]);
	streams[i].used = 1;
	streams[i].c = c;
	streams[i].format = contexts[c].format;
	streams[i].num_buffers = num_buffers;
	if ((result = set_layout(i, __func__, text, width, height)) != NO_ERROR) {
		dranetia_imextk_gl_delete_video_stream(i);
		return result;
	}
	*s = i;
	return NO_ERROR;
}

int dranetia_imextk_gl_update_stream_layout(int s, const char *text, unsigned width, unsigned height)
{
	FIND(streams, s);
	return set_layout(s, __func__, text, width, height);
}

int dranetia_imextk_gl_get_frame_buffer(int s, unsigned char **y, unsigned char **u, unsigned char **v)
{
	FIND(streams, s);
	size_t luma = (size_t)streams[s].width * streams[s].height;
	size_t chroma = (size_t)((streams[s].width + 1) / 2) * ((streams[s].height + 1) / 2);
	for (int i = 0; i < streams[s].num_buffers; i++) {
		if (!streams[s].held[i]) {
			streams[s].held[i] = 1;
			*y = streams[s].buffers[i];
			*u = streams[s].format == IMEXTK_I420 ? *y + luma : NULL;
			*v = streams[s].format == IMEXTK_I420 ? *y + luma + chroma : NULL;
			return NO_ERROR;
		}
	}
	return FAIL(ERR_OPEN_GL_LIMITS_EXCEEDED, "every frame buffer is held");
}

int dranetia_imextk_gl_release_frame_buffer(int s, unsigned char *buffer, int do_update)
{
	FIND(streams, s);
	for (int i = 0; i < streams[s].num_buffers; i++) {
		if (streams[s].held[i] && streams[s].buffers[i] == buffer) {
			streams[s].held[i] = 0;
			if (do_update)
				streams[s].current = i;
			return NO_ERROR;
		}
	}
	return FAIL(ERR_INVALID_ARGS, "not a buffer handed out");
}

/* a view's horizontal and vertical fields of view */
static float hfov(int v)
{
	static const float degrees[] = { 90, 360, 270 };
	return degrees[views[v].type] * DEG / views[v].zoom;
}

static float vfov(int v)
{
	return views[v].width ? hfov(v) * views[v].height / views[v].width : 0;
}

/* an angle taken the short way round, in [-pi, pi) */
static float wrap(float a)
{
	return a - 2 * (float)M_PI * floorf(a / (2 * (float)M_PI) + 0.5f);
}

int dranetia_imextk_gl_create_view_generator(int c, int type, int *v)
{
	int i;
	FIND(contexts, c);
	if (type < 0 || type > 2)
		return FAIL(ERR_INVALID_ARGS, "view type out of range");
	NEW(views, i);
	memset(&views[i], 0, sizeof views[i]);
	views[i].used = 1;
	views[i].c = c;
	views[i].type = type;
	views[i].zoom = 1;
	*v = i;
	return NO_ERROR;
}

int dranetia_imextk_gl_delete_view_generator(int v)
{
	FIND(views, v);
	free(views[v].overlay);
	memset(&views[v], 0, sizeof views[v]);
	return NO_ERROR;
}

int dranetia_imextk_view_to_spherical(int v, int x, int y, float *pan, float *tilt)
{
	FIND(views, v);
	if (x < 0 || y < 0 || x >= views[v].width || y >= views[v].height)
		return FAIL(ERR_OUT_OF_BOUNDS_ARGS, "pixel outside the view");
	*pan = views[v].pan + ((x + 0.5f) / views[v].width - 0.5f) * hfov(v);
	*tilt = views[v].tilt - ((y + 0.5f) / views[v].height - 0.5f) * vfov(v);
	return NO_ERROR;
}

int dranetia_imextk_spherical_to_view(int v, float pan, float tilt, int *x, int *y)
{
	FIND(views, v);
	float fx = (wrap(pan - views[v].pan) / hfov(v) + 0.5f) * views[v].width;
	float fy = (0.5f - (tilt - views[v].tilt) / vfov(v)) * views[v].height;
	if (!(fx >= 0 && fy >= 0 && fx < views[v].width && fy < views[v].height))
		return FAIL(ERR_OUT_OF_BOUNDS_ARGS, "direction outside the view");
	*x = (int)fx;
	*y = (int)fy;
	return NO_ERROR;
}

/* under a PTZ limit, the view's centre or its whole view stays within the context's data bounds */
int dranetia_imextk_set_view_angle(int v, float pan, float tilt)
{
	FIND(views, v);
	int s = first_stream(views[v].c), edge = views[v].mode == LIMIT_VIEW_EDGE;
	layout b = s < 0 ? (layout){ 0, 0, 2 * M_PI, M_PI, 0 } : streams[s].bounds;
	float pan_room = b.width >= 2 * M_PI ? M_PI : fmaxf(b.width - edge * hfov(v), 0) / 2;
	float tilt_room = fmaxf(b.height - edge * vfov(v), 0) / 2;
	float dpan = wrap(pan - b.pan), dtilt = tilt - b.tilt;
	if (views[v].mode != LIMIT_NONE && (fabsf(dpan) > pan_room || fabsf(dtilt) > tilt_room)) {
		if (!views[v].auto_pan_tilt)
			return FAIL(ERR_OUT_OF_BOUNDS_ARGS, "angle past the data bounds");
		pan = b.pan + fmaxf(-pan_room, fminf(dpan, pan_room));
		tilt = b.tilt + fmaxf(-tilt_room, fminf(dtilt, tilt_room));
	}
	views[v].pan = pan;
	views[v].tilt = tilt;
	return NO_ERROR;
}

int dranetia_imextk_get_view_angle(int v, float *pan, float *tilt)
{
	FIND(views, v);
	*pan = views[v].pan;
	*tilt = views[v].tilt;
	return NO_ERROR;
}

int dranetia_imextk_set_ptz_limit_options(int v, int mode, int auto_zoom_in, int auto_zoom_out, int auto_pan_tilt)
{
	FIND(views, v);
	if (mode < LIMIT_NONE || mode > LIMIT_VIEW_CENTER)
		return FAIL(ERR_INVALID_ARGS, "PTZ limit mode out of range");
	views[v].mode = mode;
	views[v].auto_zoom_in = auto_zoom_in;
	views[v].auto_zoom_out = auto_zoom_out;
	views[v].auto_pan_tilt = auto_pan_tilt;
	return NO_ERROR;
}

int dranetia_imextk_get_ptz_limit_options(int v, int *mode, int *auto_zoom_in, int *auto_zoom_out, int *auto_pan_tilt)
{
	FIND(views, v);
	*mode = views[v].mode;
	*auto_zoom_in = views[v].auto_zoom_in;
	*auto_zoom_out = views[v].auto_zoom_out;
	*auto_pan_tilt = views[v].auto_pan_tilt;
	return NO_ERROR;
}

int dranetia_imextk_set_zoom(int v, float zoom)
{
	FIND(views, v);
	if (!(zoom > 0))
		return FAIL(ERR_INVALID_ARGS, "zoom of 0 or less");
	views[v].zoom = zoom;
	return NO_ERROR;
}

int dranetia_imextk_get_zoom(int v, float *zoom)
{
	FIND(views, v);
	*zoom = views[v].zoom;
	return NO_ERROR;
}

/* a resize clears the overlay */
int dranetia_imextk_gl_resize_view(int v, int width, int height)
{
	FIND(views, v);
	if (width <= 0 || height <= 0 || width > MAX_SIZE || height > MAX_SIZE)
		return FAIL(ERR_INVALID_ARGS, "view size out of range");
	unsigned char *overlay = calloc((size_t)width * height, 4);
	if (!overlay)
		return FAIL(ERR_MEM_ALLOC, "no memory");
	free(views[v].overlay);
	views[v].overlay = overlay;
	views[v].width = width;
	views[v].height = height;
	return NO_ERROR;
}

int dranetia_imextk_get_view_size(int v, int *width, int *height)
{
	FIND(views, v);
	*width = views[v].width;
	*height = views[v].height;
	return NO_ERROR;
}

int dranetia_imextk_set_camera_tilt(int v, float tilt)
{
	FIND(views, v);
	views[v].camera_tilt = tilt;
	return NO_ERROR;
}

int dranetia_imextk_set_letterboxing_color(int v, unsigned char red, unsigned char green, unsigned char blue)
{
	FIND(views, v);
	views[v].letterboxing[0] = blue;
	views[v].letterboxing[1] = green;
	views[v].letterboxing[2] = red;
	return NO_ERROR;
}

int dranetia_imextk_get_letterboxing_color(int v, unsigned char *red, unsigned char *green, unsigned char *blue)
{
	FIND(views, v);
	*blue = views[v].letterboxing[0];
	*green = views[v].letterboxing[1];
	*red = views[v].letterboxing[2];
	return NO_ERROR;
}

int dranetia_imextk_gl_add_bitmap_to_overlay(int v, unsigned x, unsigned y, unsigned width, unsigned height,
	const unsigned char *bgra)
{
	FIND(views, v);
	NOT_NULL(bgra);
	if ((uint64_t)x + width > (uint64_t)views[v].width || (uint64_t)y + height > (uint64_t)views[v].height)
		return FAIL(ERR_OUT_OF_BOUNDS_ARGS, "bitmap past the view's size");
	for (unsigned row = 0; row < height; row++)
		memcpy(views[v].overlay + ((size_t)(y + row) * views[v].width + x) * 4, bgra + (size_t)row * width * 4, (size_t)width * 4);
	return NO_ERROR;
}

/* the current frame's pixel that a direction looks at, the frame spread over the stream's data bounds */
static int sample(int s, float pan, float tilt, unsigned char *bgr)
{
	if (s < 0 || streams[s].current < 0)
		return 0;
	layout b = streams[s].bounds;
	float column = (wrap(pan - b.pan + b.width / 2 - (float)M_PI) + (float)M_PI) / b.width * streams[s].width;
	float row = (b.tilt + b.height / 2 - tilt) / b.height * streams[s].height;
	if (!(column < streams[s].width && row >= 0 && row < streams[s].height))
		return 0;
	const unsigned char *frame = streams[s].buffers[streams[s].current];
	size_t i = (size_t)row * streams[s].width + (size_t)column;
	if (streams[s].format == IMEXTK_I420)
		memset(bgr, frame[i], 3);
	else
		memcpy(bgr, frame + i * 4, 3);
	return 1;
}

int dranetia_imextk_gl_render_to_buffer(int v, unsigned char *buffer, int row_stride)
{
	FIND(views, v);
	if (!buffer || row_stride < views[v].width * 4)
		return FAIL(ERR_INVALID_ARGS, "null buffer or short row stride");
	int s = first_stream(views[v].c);
	for (int y = 0; y < views[v].height; y++) {
		for (int x = 0; x < views[v].width; x++) {
			unsigned char *out = buffer + (size_t)y * row_stride + x * 4;
			unsigned char *overlay = views[v].overlay + ((size_t)y * views[v].width + x) * 4;
			float pan, tilt;
			dranetia_imextk_view_to_spherical(v, x, y, &pan, &tilt);
			if (!sample(s, pan, tilt - views[v].camera_tilt, out))
				memcpy(out, views[v].letterboxing, 3);
			if (overlay[3])
				memcpy(out, overlay, 3);
			out[3] = 255;
		}
	}
	return NO_ERROR;
}

/* there is no window surface here */
int dranetia_imextk_gl_render_direct(int v)
{
	FIND(views, v);
	return NO_ERROR;
}
