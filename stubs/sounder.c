/*
 * Stand-in for Windows' user32.dll (MessageBeep) and kernel32.dll (Beep), which Sounder calls:
 * this machine has no Windows and no sound device. The test command builds this file into the
 * test output as user32.dll.so and kernel32.dll.so. Each call writes what it was asked to play
 * as one line to standard error and is kept, so that a test can read the last one back.
 */
#include <stdio.h>

static unsigned int last_type;
static int last_freq, last_duration;

int MessageBeep(unsigned int uType)
{
    last_type = uType;
    fprintf(stderr, "MessageBeep 0x%02X\n", uType);
    return 1;
}

int Beep(int dwFreq, int dwDuration)
{
    last_freq = dwFreq;
    last_duration = dwDuration;
    fprintf(stderr, "Beep %d Hz %d ms\n", dwFreq, dwDuration);
    return 1;
}

unsigned int LastMessageBeep(void) { return last_type; }
int LastBeepFreq(void) { return last_freq; }
int LastBeepDuration(void) { return last_duration; }
