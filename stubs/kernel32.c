/* Stand-in for the two Kernel32 calls that MXview makes, built off Windows and placed beside MXview.exe
   as libKernel32.so and libkernel32.so. SetConsoleCtrlHandler keeps the handler and calls it from an
   ordinary thread on SIGINT (CTRL_C_EVENT) and on SIGTERM or SIGHUP (CTRL_CLOSE_EVENT), then ends the
   process; FreeConsole does nothing. */
#include <pthread.h>
#include <signal.h>
#include <unistd.h>

#define CTRL_C_EVENT 0
#define CTRL_CLOSE_EVENT 2

typedef int (*ctrl_handler)(int ctrl_type);

static ctrl_handler handler;
static int signal_pipe[2];

static void on_signal(int sig) {
    unsigned char c = (unsigned char) sig;
    if (write(signal_pipe[1], &c, 1) != 1) {
        _exit(1);
    }
}

static void *call_handler(void *unused) {
    unsigned char sig;
    while (read(signal_pipe[0], &sig, 1) != 1) {
    }
    handler(sig == SIGINT ? CTRL_C_EVENT : CTRL_CLOSE_EVENT);
    _exit(0);
}

int SetConsoleCtrlHandler(ctrl_handler new_handler, int add) {
    pthread_t thread;
    handler = new_handler;
    if (pipe(signal_pipe) != 0 || pthread_create(&thread, NULL, call_handler, NULL) != 0) {
        return 0;
    }
    signal(SIGINT, on_signal);
    signal(SIGTERM, on_signal);
    signal(SIGHUP, on_signal);
    return 1;
}

int FreeConsole(void) {
    return 1;
}
