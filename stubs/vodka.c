/*
 * Stand-in for the game, vodka.exe, which this machine lacks; built as a native program so that
 * its process is named "vodka", as the game's is. Started in the data folder, it plays for
 * VODKA_SECONDS seconds (6 by default), writing play.log there in the game's format: intro frames
 * under 1000 draws, then playing frames above it, the VRAM in use, and one ERROR line. Last it
 * writes a save into saves/SARC01, the slot that Playtime credits the session to.
 */
#include <stdio.h>
#include <stdlib.h>
#include <time.h>
#include <unistd.h>
#include <sys/stat.h>

static const char *stamp(void) {
    static char s[32];
    time_t t = time(NULL);
    strftime(s, sizeof s, "%Y-%m-%dT%H:%M:%S", localtime(&t));
    return s;
}

int main(void) {
    const char *env = getenv("VODKA_SECONDS");
    int secs = env ? atoi(env) : 6;
    FILE *log = fopen("play.log", "w");
    if (!log) return 1;
    for (int i = 0; i < secs; i++) {
        fprintf(log, "%s.000 INFO larp_gpu::host: %d.5 fps, 24.0 ms, %d draws/frame\n", stamp(), 40 + i, i < 2 ? 300 : 1400 + i * 10);
        fprintf(log, "%s.000 INFO texture cache card_mb=%d budget_mb=8192\n", stamp(), 3000 + i * 100);
        fflush(log);
        sleep(1);
    }
    fprintf(log, "%s.000 ERROR audio: one voice dropped\n", stamp());
    fclose(log);
    mkdir("saves", 0755);
    mkdir("saves/SARC01", 0755);
    FILE *save = fopen("saves/SARC01/slot.sav", "w");
    if (!save) return 1;
    fprintf(save, "saved %s\n", stamp());
    return fclose(save);
}
