/* Stand-in for the Windows calls of ImageView.BuildFont, wglUseFontBitmaps (opengl32), SelectObject
   and DeleteObject (GDI32.DLL), under GLX. melreBex's App.config maps both DLL names to this library.
   The glyphs come from an X core font, since the Windows font handle means nothing to X. */
#include <X11/Xlib.h>
#include <GL/glx.h>

static void *selected;

/* Selects the object into the device context and returns the object it replaces. */
void *SelectObject(void *hdc, void *obj)
{
	void *old = selected;
	selected = obj;
	return old;
}

/* Deletes the font handle: under Mono it is the System.Drawing font's own, freed when that is disposed. */
int DeleteObject(void *obj)
{
	return 1;
}

/* Fills the display lists listBase ... listBase+count-1 with the bitmaps of the glyphs first ...
   first+count-1, in the current GLX context. */
int wglUseFontBitmaps(void *hdc, unsigned int first, unsigned int count, unsigned int listBase)
{
	Display *dpy = glXGetCurrentDisplay();
	XFontStruct *font;
	XCharStruct *ch;
	unsigned int i;
	static const GLubyte blank = 0;
	if (dpy == NULL)
		return 0;
	font = XLoadQueryFont(dpy, "-misc-fixed-bold-r-normal--13-*-*-*-*-*-iso8859-1");
	if (font == NULL)
		font = XLoadQueryFont(dpy, "fixed");
	if (font == NULL)
		return 0;
	glXUseXFont(font->fid, first, count, listBase);
	/* Mesa leaves the lists of inkless glyphs (the space) empty and flags GL_OUT_OF_MEMORY:
	   give them a blank bitmap that moves the raster position by their width */
	for (i = 0; i < count && font->per_char && font->min_byte1 == font->max_byte1; i++) {
		if (first + i < font->min_char_or_byte2 || first + i > font->max_char_or_byte2)
			continue;
		ch = &font->per_char[first + i - font->min_char_or_byte2];
		if (ch->lbearing < ch->rbearing && ch->ascent + ch->descent > 0)
			continue;
		glNewList(listBase + i, GL_COMPILE);
		glBitmap(1, 1, 0, 0, ch->width, 0, &blank);
		glEndList();
	}
	glGetError();
	XFreeFont(dpy, font);
	return 1;
}
