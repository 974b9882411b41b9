/*
 * Stand-in for the seven calls of user32.dll and gdi32.dll (Windows' layered-window compositor)
 * that User32.cs and Gdi32.cs declare, for the launcher under Mono, where those DLLs do not
 * exist. It keeps the device contexts and the object selected into each, so that the splash's
 * calls run and clean up as on Windows; it composites nothing, and the splash window shows its
 * plain background. Mapped in through Zenvonix.Deployment.Launcher.exe.config.
 */
#include <stdlib.h>

typedef struct
{
    void *selected;
} device_context;

static device_context screen;

void *GetDC(void *window)
{
    (void)window;
    return &screen;
}

int ReleaseDC(void *window, void *dc)
{
    (void)window;
    return dc == &screen;
}

void *CreateCompatibleDC(void *dc)
{
    (void)dc;
    return calloc(1, sizeof(device_context));
}

int DeleteDC(void *dc)
{
    if (dc == NULL || dc == &screen)
    {
        return 0;
    }
    free(dc);
    return 1;
}

void *SelectObject(void *dc, void *object)
{
    device_context *context = dc;
    void *previous;
    if (context == NULL)
    {
        return NULL;
    }
    previous = context->selected;
    context->selected = object;
    return previous;
}

int DeleteObject(void *object)
{
    return object != NULL;
}

int UpdateLayeredWindow(void *window, void *screenDc, void *position, void *size, void *sourceDc,
                        void *sourcePosition, int colorKey, void *blend, int flags)
{
    (void)screenDc; (void)position; (void)size; (void)sourcePosition; (void)colorKey; (void)blend; (void)flags;
    return window != NULL && sourceDc != NULL && ((device_context *)sourceDc)->selected != NULL;
}
