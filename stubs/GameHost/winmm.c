/* Stand-in for the sound device: Windows' winmm.dll PlaySound, for machines that have none.
 * A sound handed over in memory is "played" by writing its WAV (the RIFF header gives the
 * length) to winmm_last.wav in the working folder, overwriting the last one. A null sound stops. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

int PlaySound(const void *sound, const void *module, unsigned int flags)
{
    (void)module;
    (void)flags;
    if (sound == NULL) {
        printf("[winmm] stop\n");
        fflush(stdout);
        return 1;
    }
    uint32_t size;
    memcpy(&size, (const char *)sound + 4, 4);
    FILE *file = fopen("winmm_last.wav", "wb");
    if (file == NULL) {
        return 0;
    }
    fwrite(sound, 1, (size_t)size + 8, file);
    fclose(file);
    printf("[winmm] playing %u bytes of WAV, written to winmm_last.wav\n", (unsigned int)size + 8);
    fflush(stdout);
    return 1;
}
