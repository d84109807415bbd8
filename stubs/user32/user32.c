/*
 * Stand-in for Windows' user32 message calls, which Linux lacks: the three that DriverUSBPhone1
 * and the phone's software make, done over the X display that Mono's Windows Forms uses.
 * A posted message is a ClientMessage of type _SWF_PostMessageAtom with data.l[0..3] = hwnd, msg,
 * wParam, lParam, which Mono's X11 driver hands to the Control whose Handle is hwnd.
 * WM_COPYDATA texts are copied into a ring of slots in memory that every process loading this
 * library maps at one low address, since X carries 32-bit values.
 */
#define _GNU_SOURCE
#include <X11/Xlib.h>
#include <fcntl.h>
#include <pthread.h>
#include <string.h>
#include <sys/mman.h>
#include <unistd.h>

#define HWND_BROADCAST 0xFFFF
#define SLOTS 64
#define SLOT 4096

typedef struct
{
    long dwData;
    int cbData;
    char *Data;
} COPYDATASTRUCT;

static char *memoria;
/* One connection kept open, so the X server keeps its atoms: it resets when its last client goes. */
static Display *pantalla;
static pthread_mutex_t cerrojo = PTHREAD_MUTEX_INITIALIZER;

__attribute__((constructor)) static void mapearMemoria(void)
{
    int fd = open("/dev/shm/user32-stub", O_RDWR | O_CREAT, 0666);
    if (fd < 0 || ftruncate(fd, (SLOTS + 1) * SLOT) != 0)
        return;
    void *p = mmap((void *)0x30000000, (SLOTS + 1) * SLOT, PROT_READ | PROT_WRITE,
                   MAP_SHARED | MAP_FIXED_NOREPLACE, fd, 0);
    memoria = p == MAP_FAILED ? NULL : p;
    close(fd);
}

static int ignorarError(Display *d, XErrorEvent *e)
{
    return 0;
}

static void enviar(Display *d, Window ventana, int msg, int wParam, int lParam)
{
    XEvent e;
    memset(&e, 0, sizeof e);
    e.xclient.type = ClientMessage;
    e.xclient.window = ventana;
    e.xclient.message_type = XInternAtom(d, "_SWF_PostMessageAtom", False);
    e.xclient.format = 32;
    e.xclient.data.l[0] = ventana;
    e.xclient.data.l[1] = msg;
    e.xclient.data.l[2] = wParam;
    e.xclient.data.l[3] = lParam;
    XSendEvent(d, ventana, False, NoEventMask, &e);
}

static void enviarATodas(Display *d, Window padre, int msg, int wParam, int lParam)
{
    Window raiz, abuelo, *hijas = NULL;
    unsigned int n = 0;
    if (!XQueryTree(d, padre, &raiz, &abuelo, &hijas, &n))
        return;
    for (unsigned int i = 0; i < n; i++)
    {
        enviar(d, hijas[i], msg, wParam, lParam);
        enviarATodas(d, hijas[i], msg, wParam, lParam);
    }
    if (hijas)
        XFree(hijas);
}

static Display *tomarPantalla(void)
{
    pthread_mutex_lock(&cerrojo);
    if (pantalla == NULL)
        pantalla = XOpenDisplay(NULL);
    return pantalla;
}

int RegisterWindowMessage(const char *nombre)
{
    Display *d = tomarPantalla();
    int id = d ? 0xC000 + (int)XInternAtom(d, nombre, False) : 0;
    pthread_mutex_unlock(&cerrojo);
    return id;
}

int PostMessage(int hwnd, int msg, int wParam, int lParam)
{
    Display *d = tomarPantalla();
    if (d)
    {
        XErrorHandler anterior = XSetErrorHandler(ignorarError);
        if (hwnd == HWND_BROADCAST)
            enviarATodas(d, DefaultRootWindow(d), msg, wParam, lParam);
        else
            enviar(d, hwnd, msg, wParam, lParam);
        XSync(d, False);
        XSetErrorHandler(anterior);
    }
    pthread_mutex_unlock(&cerrojo);
    return d != NULL;
}

long SendMessageTimeout(int hwnd, int msg, int wParam, COPYDATASTRUCT *datos, int flags,
                        unsigned int timeout, long *resultado)
{
    if (hwnd == 0 || memoria == NULL)
        return 0;
    char *slot = memoria + SLOT * (1 + __sync_fetch_and_add((unsigned int *)memoria, 1) % SLOTS);
    COPYDATASTRUCT *copia = (COPYDATASTRUCT *)slot;
    *copia = *datos;
    if (datos->Data)
    {
        copia->Data = slot + sizeof *copia;
        strncpy(copia->Data, datos->Data, SLOT - sizeof *copia - 1);
        copia->Data[SLOT - sizeof *copia - 1] = 0;
    }
    *resultado = 0;
    return PostMessage(hwnd, msg, wParam, (int)(long)copia);
}
