/*
 * Stand-in for the two user32.dll entry points the host calls, built off Windows as libuser32.so
 * (Mono maps user32.dll to it). SendInput injects nothing: it writes each INPUT it receives as one
 * line to the file named by DORTAZA_INPUT_LOG (standard error when unset) and returns the count,
 * so a run shows which remote inputs reached the desktop. SetProcessDpiAwarenessContext succeeds.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

typedef struct { int32_t dx, dy; uint32_t mouseData, dwFlags, time; uintptr_t extra; } MOUSEINPUT;
typedef struct { uint16_t wVk, wScan; uint32_t dwFlags, time; uintptr_t extra; } KEYBDINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;

uint32_t SendInput(uint32_t count, const INPUT *inputs, int size)
{
    const char *path = getenv("DORTAZA_INPUT_LOG");
    if (size != (int)sizeof(INPUT))
    {
        return 0;
    }
    FILE *out = path && *path ? fopen(path, "a") : stderr;
    if (out == NULL)
    {
        return 0;
    }
    for (uint32_t i = 0; i < count; i++)
    {
        const INPUT *in = &inputs[i];
        if (in->type == 0)
        {
            fprintf(out, "mouse dx=%d dy=%d data=%d flags=0x%x\n", in->u.mi.dx, in->u.mi.dy, (int32_t)in->u.mi.mouseData, in->u.mi.dwFlags);
        }
        else
        {
            fprintf(out, "key vk=0x%02x flags=0x%x\n", in->u.ki.wVk, in->u.ki.dwFlags);
        }
    }
    if (out != stderr)
    {
        fclose(out);
    }
    else
    {
        fflush(out);
    }
    return count;
}

int SetProcessDpiAwarenessContext(intptr_t context)
{
    (void)context;
    return 1;
}
