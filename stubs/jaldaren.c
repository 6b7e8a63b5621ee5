/* Stand-in for the game client jaldaren.exe: a native program, so the launcher sees it by name
   and folder. It writes its arguments to samp.log in its own folder, stays up a few seconds
   (JALDAREN_SECONDS, 3 by default) and exits with the code JALDAREN_EXIT_CODE gives, 0 by default. */
#include <libgen.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

int main(int argc, char **argv) {
    char self[PATH_MAX], log[PATH_MAX + 16];
    ssize_t length = readlink("/proc/self/exe", self, sizeof self - 1);
    if (length < 0) return 1;
    self[length] = 0;
    snprintf(log, sizeof log, "%s/samp.log", dirname(self));
    FILE *out = fopen(log, "a");
    if (out) {
        for (int i = 1; i < argc; i++) fprintf(out, "%s%s", i > 1 ? " " : "", argv[i]);
        fputc('\n', out);
        fclose(out);
    }
    const char *seconds = getenv("JALDAREN_SECONDS"), *code = getenv("JALDAREN_EXIT_CODE");
    sleep(seconds ? atoi(seconds) : 3);
    return code ? atoi(code) : 0;
}
