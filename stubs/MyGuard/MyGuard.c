/*
 * Stand-in for MyGuard.dll, the appliance board driver (a device that is not here). It keeps the
 * board's state in the text file named by MYGUARD_STATE, one "key value" line each, so a run or a
 * test gives it sensor input and reads back what the code wrote:
 *   temperature.G   reading of temperature group G (absent: the group has no reading)
 *   fan_rpm.G       fan speed of group G, fan_max.G its maximum speed
 *   fan_mode.G      fan mode (written by SetLPCFanModeValue)
 *   fan_manual.G    "msb lsb" of the manual fan value
 *   sections.G      the five fan speed sections, thresholds.G the four temperature thresholds
 *   led.A           the LED register at address A, latched on the rising edge of the latch line
 *   cmos.I          the BIOS CMOS byte at index I, selected through port 0x70, read and written at 0x71
 * Only the entry points that LedController calls.
 */
#include <fcntl.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <unistd.h>

#define MAX_KEYS 256
#define KEY_SIZE 64
#define VALUE_SIZE 128

typedef struct
{
    int fd;
    int count;
    char keys[MAX_KEYS][KEY_SIZE];
    char values[MAX_KEYS][VALUE_SIZE];
} board_state;

/* Opens and locks the state file and reads it; returns 0 when there is no state file. */
static int state_open(board_state *state)
{
    const char *path = getenv("MYGUARD_STATE");
    char text[MAX_KEYS * (KEY_SIZE + VALUE_SIZE)];
    ssize_t length;
    char *line, *next;

    state->count = 0;
    if (path == NULL || (state->fd = open(path, O_RDWR | O_CREAT, 0644)) < 0)
        return 0;
    flock(state->fd, LOCK_EX);
    length = read(state->fd, text, sizeof(text) - 1);
    text[length > 0 ? length : 0] = '\0';
    for (line = text; line != NULL && *line != '\0' && state->count < MAX_KEYS; line = next)
    {
        char *space;
        next = strchr(line, '\n');
        if (next != NULL)
            *next++ = '\0';
        space = strchr(line, ' ');
        if (space == NULL)
            continue;
        *space = '\0';
        snprintf(state->keys[state->count], KEY_SIZE, "%s", line);
        snprintf(state->values[state->count], VALUE_SIZE, "%s", space + 1);
        state->count++;
    }
    return 1;
}

static void state_close(board_state *state, int write_back)
{
    int i;
    if (write_back)
    {
        ftruncate(state->fd, 0);
        lseek(state->fd, 0, SEEK_SET);
        for (i = 0; i < state->count; i++)
            dprintf(state->fd, "%s %s\n", state->keys[i], state->values[i]);
    }
    flock(state->fd, LOCK_UN);
    close(state->fd);
}

static const char *state_get(board_state *state, const char *key)
{
    int i;
    for (i = 0; i < state->count; i++)
        if (strcmp(state->keys[i], key) == 0)
            return state->values[i];
    return NULL;
}

static void state_set(board_state *state, const char *key, const char *value)
{
    int i;
    for (i = 0; i < state->count && strcmp(state->keys[i], key) != 0; i++)
        ;
    if (i == MAX_KEYS)
        return;
    if (i == state->count)
    {
        snprintf(state->keys[i], KEY_SIZE, "%s", key);
        state->count++;
    }
    snprintf(state->values[i], VALUE_SIZE, "%s", value);
}

/* Reads the integer at "name.index"; returns 0 when it is absent. */
static int read_value(const char *name, int index, int *value)
{
    board_state state;
    char key[KEY_SIZE];
    const char *text;
    int found = 0;

    if (!state_open(&state))
        return 0;
    snprintf(key, KEY_SIZE, "%s.%d", name, index);
    text = state_get(&state, key);
    if (text != NULL)
    {
        *value = atoi(text);
        found = 1;
    }
    state_close(&state, 0);
    return found;
}

static int write_value(const char *name, int index, const char *value)
{
    board_state state;
    char key[KEY_SIZE];

    if (!state_open(&state))
        return 0;
    snprintf(key, KEY_SIZE, "%s.%d", name, index);
    state_set(&state, key, value);
    state_close(&state, 1);
    return 1;
}

static int write_number(const char *name, int index, int number)
{
    char value[VALUE_SIZE];
    snprintf(value, VALUE_SIZE, "%d", number);
    return write_value(name, index, value);
}

/* GPIO: address and data are held until the latch line rises, then stored in led.<address>. */

int EnableGpioPin_CSharp(void)
{
    return write_number("gpio_enabled", 0, 1);
}

int DisableGpioPin_CSharp(void)
{
    return write_number("gpio_enabled", 0, 0);
}

int FunctionWriteGpio(short adress, short data)
{
    char value[VALUE_SIZE];
    snprintf(value, VALUE_SIZE, "%d %d", adress, data);
    return write_value("gpio_bus", 0, value);
}

int FunctionHL_LACHGpio(short data)
{
    board_state state;
    const char *latch, *bus;
    int adress, value;
    char key[KEY_SIZE], text[VALUE_SIZE];

    if (!state_open(&state))
        return 0;
    latch = state_get(&state, "gpio_latch.0");
    bus = state_get(&state, "gpio_bus.0");
    if (data == 1 && latch != NULL && atoi(latch) == 0 && bus != NULL
        && sscanf(bus, "%d %d", &adress, &value) == 2)
    {
        snprintf(key, KEY_SIZE, "led.%d", adress);
        snprintf(text, VALUE_SIZE, "%d", value);
        state_set(&state, key, text);
    }
    snprintf(text, VALUE_SIZE, "%d", data);
    state_set(&state, "gpio_latch.0", text);
    state_close(&state, 1);
    return 1;
}

/* LPC: temperatures, fan readings and fan settings per group. */

int GetLPCTemperatureValue(int group, unsigned char *temperature)
{
    int value;
    if (!read_value("temperature", group, &value) || value == 0)
        return 0;
    *temperature = (unsigned char)value;
    return 1;
}

int GetLPCFanModeValue(int group, unsigned char *mode)
{
    int value;
    if (!read_value("fan_mode", group, &value))
        return 0;
    *mode = (unsigned char)value;
    return 1;
}

int GetLPCFanSpeed(int group, int *RPMValue)
{
    return read_value("fan_rpm", group, RPMValue);
}

int GetLPCMaxFanSpeed(int group, int *MaxRPMValue)
{
    return read_value("fan_max", group, MaxRPMValue);
}

int SetLPCFanModeValue(int group, int FanMode)
{
    return write_number("fan_mode", group, FanMode);
}

int SetLPCFanManualValue(int group, int msbValue, int lsbValue)
{
    char value[VALUE_SIZE];
    snprintf(value, VALUE_SIZE, "%d %d", msbValue, lsbValue);
    return write_value("fan_manual", group, value);
}

int SetLPCFanSpeedSectionValue(int group, int FanSpeed1, int FanSpeed2, int FanSpeed3, int FanSpeed4, int FanSpeed5)
{
    char value[VALUE_SIZE];
    snprintf(value, VALUE_SIZE, "%d %d %d %d %d", FanSpeed1, FanSpeed2, FanSpeed3, FanSpeed4, FanSpeed5);
    return write_value("sections", group, value);
}

int SetLPCTemperatureThreshold(int group, int TemperatureThr1, int TemperatureThr2, int TemperatureThr3, int TemperatureThr4)
{
    char value[VALUE_SIZE];
    snprintf(value, VALUE_SIZE, "%d %d %d %d", TemperatureThr1, TemperatureThr2, TemperatureThr3, TemperatureThr4);
    return write_value("thresholds", group, value);
}

/* BIOS CMOS: port 0x70 selects a byte, port 0x71 reads or writes the selected byte. */

unsigned char AccessAddrPort_CSharp(unsigned char adress, unsigned char data)
{
    int index = 0;
    if (adress == 0x70)
        write_number("cmos_index", 0, data);
    else if (adress == 0x71 && read_value("cmos_index", 0, &index))
        write_number("cmos", index, data);
    return data;
}

unsigned char AccessDataPort_CSharp(unsigned char data)
{
    int index = 0, value = 0;
    if (data == 0x71 && read_value("cmos_index", 0, &index))
        read_value("cmos", index, &value);
    return (unsigned char)value;
}
