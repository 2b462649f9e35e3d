/*
 * Stand-in for kernel32's DOS device table (DefineDosDevice, QueryDosDevice), which this Linux
 * machine lacks. An in-memory table of device name -> target, kept per process.
 */
#include <string.h>

#define DDD_REMOVE_DEFINITION 0x00000002
#define MAX_DEVICES 64
#define MAX_NAME 1024

static char names[MAX_DEVICES][MAX_NAME];
static char targets[MAX_DEVICES][MAX_NAME];
static int used[MAX_DEVICES];

static int find(const char *name)
{
    int i;
    for (i = 0; i < MAX_DEVICES; i++)
        if (used[i] && strcmp(names[i], name) == 0)
            return i;
    return -1;
}

/* Defines name as target, or with DDD_REMOVE_DEFINITION drops it; 0 on failure. */
int DefineDosDevice(unsigned int flags, const char *name, const char *target)
{
    int i = find(name);
    if (flags & DDD_REMOVE_DEFINITION) {
        if (i < 0)
            return 0;
        used[i] = 0;
        return 1;
    }
    if (strlen(name) >= MAX_NAME || strlen(target) >= MAX_NAME)
        return 0;
    if (i < 0)
        for (i = 0; i < MAX_DEVICES && used[i]; i++)
            ;
    if (i == MAX_DEVICES)
        return 0;
    strcpy(names[i], name);
    strcpy(targets[i], target);
    used[i] = 1;
    return 1;
}

/* Copies the target of name into buffer and returns its length; 0 when name is not defined. */
unsigned int QueryDosDevice(const char *name, char *buffer, unsigned int max)
{
    int i = find(name);
    size_t length;
    if (i < 0)
        return 0;
    length = strlen(targets[i]);
    if (length >= max)
        return 0;
    memcpy(buffer, targets[i], length + 1);
    return (unsigned int)length;
}
