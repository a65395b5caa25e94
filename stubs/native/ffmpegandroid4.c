/* Stand-in for libffmpegandroid4.so (FFmpeg's command line built as a library): main() runs Debian's ffmpeg program with the same arguments. */
#include <errno.h>
#include <signal.h>
#include <spawn.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>

extern char **environ;

static volatile pid_t child;
static volatile int progress, bit_rate, sample_rate, channels;

/* "48k" -> 48000, "128k" -> 128000, "2" -> 2 */
static int parse_number(const char *s)
{
    char *end;
    double v = strtod(s, &end);
    if (*end == 'k' || *end == 'K') v *= 1000;
    else if (*end == 'M') v *= 1000000;
    return (int)v;
}

int main(int argc, char **argv)
{
    char **args = calloc(argc + 4, sizeof(char *));
    int i, status;
    pid_t pid;
    if (!args) return 1;
    progress = 0;
    args[0] = "ffmpeg";
    args[1] = "-nostdin";          /* the library reads no terminal and writes only errors */
    args[2] = "-loglevel";
    args[3] = "error";
    for (i = 1; i < argc; i++) {
        args[i + 3] = argv[i];
        if (i + 1 < argc) {
            if (!strcmp(argv[i], "-ar")) sample_rate = parse_number(argv[i + 1]);
            else if (!strcmp(argv[i], "-ac")) channels = parse_number(argv[i + 1]);
            else if (!strncmp(argv[i], "-b", 2)) bit_rate = parse_number(argv[i + 1]);
        }
    }
    status = posix_spawnp(&pid, "ffmpeg", NULL, NULL, args, environ);
    free(args);
    if (status != 0) return 1;
    child = pid;
    while (waitpid(pid, &status, 0) < 0)
        if (errno != EINTR) { child = 0; return 1; }
    child = 0;
    if (WIFEXITED(status) && WEXITSTATUS(status) == 0) { progress = 100; return 0; }
    return WIFEXITED(status) ? WEXITSTATUS(status) : 255;
}

int get_transcode_bit_rate(void) { return bit_rate; }
int get_transcode_sample_rate(void) { return sample_rate; }
int get_transcode_channels(void) { return channels; }
int get_transcode_progress(void) { return progress; }

/* Asks the running ffmpeg to stop, as ffmpeg's own signal handler would. */
void sigterm_handler(int sig)
{
    pid_t pid = child;
    (void)sig;
    if (pid > 0) kill(pid, SIGTERM);
}
