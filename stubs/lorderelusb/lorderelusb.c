/* Stand-in for the LorderelUsb driver calls that Fenlerio.IO.Device makes to setupapi.dll and
 * kernel32.dll, built as libkernel32.so with libsetupapi.so beside it. Its devices come from the
 * data file named by LORDERELUSB_DEVICES, one device a line:
 * path|model|serial|firmware|product ID|description|channel names, comma-separated|password[|mute]
 * A mute device opens but never answers. Without a data file the driver's device class is not
 * found, as when the driver is not installed. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_DEVICES 16
#define MAX_CHANNELS 8
#define DATA_SIZE 17
#define HANDLE_BASE 0x4C00

enum { ErrOk = 0, ErrChannel = 2, ErrNotImpl = 4, ErrData = 7 };

struct device {
	char path[256];
	char model[DATA_SIZE], serial[DATA_SIZE], firmware[DATA_SIZE], description[DATA_SIZE];
	char password[DATA_SIZE];
	unsigned product;
	int channels;
	char names[MAX_CHANNELS][DATA_SIZE];
	int mute;
};

/* Device's LORDEREL_COMMAND (36 bytes) and LORDEREL_RESPONSE (40 bytes), packed on 4 bytes */
struct command { uint32_t devtype, channel, optype, opcode; char data[DATA_SIZE]; };
struct response { uint32_t devtype, channel, optype, opcode, endcode; char data[DATA_SIZE]; };

/* SP_DEVICE_INTERFACE_DATA as Device declares it; Reserved carries the device index */
struct interface_data { uint32_t size; uint8_t guid[16]; uint32_t flags; uint32_t reserved; };

static struct device devices[MAX_DEVICES];
static int device_count;
static struct response pending[MAX_DEVICES];
static int has_pending[MAX_DEVICES];

static void copy_field(char *to, const char *from)
{
	snprintf(to, DATA_SIZE, "%s", from);
}

/* Splits s in place at each sep, keeping empty fields; returns the number of fields. */
static int split(char *s, char sep, char **fields, int max)
{
	int n = 0;
	while (n < max) {
		fields[n++] = s;
		s = strchr(s, sep);
		if (!s)
			break;
		*s++ = 0;
	}
	return n;
}

/* Returns 0 when there is no data file. */
static int load_devices(void)
{
	const char *name = getenv("LORDERELUSB_DEVICES");
	FILE *f = name ? fopen(name, "r") : NULL;
	char line[1024];

	device_count = 0;
	if (!f)
		return 0;
	while (device_count < MAX_DEVICES && fgets(line, sizeof line, f)) {
		char *fields[9];
		struct device *d = &devices[device_count];
		int n;

		line[strcspn(line, "\r\n")] = 0;
		if (line[0] == '#' || (n = split(line, '|', fields, 9)) < 8)
			continue;
		memset(d, 0, sizeof *d);
		snprintf(d->path, sizeof d->path, "%s", fields[0]);
		copy_field(d->model, fields[1]);
		copy_field(d->serial, fields[2]);
		copy_field(d->firmware, fields[3]);
		d->product = (unsigned)strtoul(fields[4], NULL, 0);
		copy_field(d->description, fields[5]);
		copy_field(d->password, fields[7]);
		d->mute = n > 8 && strcmp(fields[8], "mute") == 0;
		if (fields[6][0]) {
			char *names[MAX_CHANNELS];
			d->channels = split(fields[6], ',', names, MAX_CHANNELS);
			for (int i = 0; i < d->channels; i++)
				copy_field(d->names[i], names[i]);
		}
		device_count++;
	}
	fclose(f);
	return 1;
}

int32_t SetupDiGetClassDevsW(const void *guid, uint32_t enumerator, void *parent, int32_t flags)
{
	return load_devices() ? 1 : -1;
}

uint32_t SetupDiEnumDeviceInterfaces(int32_t set, int32_t info, const void *guid, int32_t index,
	struct interface_data *data)
{
	if (index < 0 || index >= device_count)
		return 0;
	memcpy(data->guid, guid, sizeof data->guid);
	data->flags = 1;
	data->reserved = (uint32_t)index;
	return 1;
}

/* The detail data is a 4-byte cbSize followed by the device path in UTF-16. */
int32_t SetupDiGetDeviceInterfaceDetailW(int32_t set, const struct interface_data *data, uint8_t *detail,
	int32_t size, int32_t *required, void *info)
{
	const char *path;
	int32_t need;

	if (data->reserved >= (uint32_t)device_count)
		return 0;
	path = devices[data->reserved].path;
	need = 4 + 2 * ((int32_t)strlen(path) + 1);
	*required = need;
	if (!detail || size < need)
		return 0;
	for (size_t i = 0; i <= strlen(path); i++) {
		detail[4 + 2 * i] = (uint8_t)path[i];
		detail[5 + 2 * i] = 0;
	}
	return 1;
}

uint32_t SetupDiDestroyDeviceInfoList(int32_t set)
{
	return 1;
}

void *CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security,
	uint32_t disposition, uint32_t flags, void *template_file)
{
	char path[256];
	size_t n = 0;

	while (name[n] && n < sizeof path - 1) {
		path[n] = (char)name[n];
		n++;
	}
	path[n] = 0;
	load_devices();
	for (int i = 0; i < device_count; i++) {
		if (strcmp(devices[i].path, path) == 0) {
			has_pending[i] = 0;
			return (void *)(intptr_t)(HANDLE_BASE + i);
		}
	}
	return (void *)(intptr_t)-1;
}

static int device_of(void *handle)
{
	intptr_t i = (intptr_t)handle - HANDLE_BASE;
	return (i >= 0 && i < device_count) ? (int)i : -1;
}

static void answer(const struct device *d, const struct command *c, struct response *r)
{
	memset(r, 0, sizeof *r);
	r->devtype = c->devtype;
	r->channel = c->channel;
	r->optype = c->optype;
	r->opcode = c->opcode;
	r->endcode = ErrOk;
	if (c->channel > (uint32_t)d->channels) {
		r->endcode = ErrChannel;
		return;
	}
	switch (c->opcode) {
	case 0: copy_field(r->data, d->model); break;
	case 1: copy_field(r->data, d->serial); break;
	case 2: copy_field(r->data, d->firmware); break;
	case 3: snprintf(r->data, DATA_SIZE, "%u", d->product); break;
	case 4: snprintf(r->data, DATA_SIZE, "%d", d->channels); break;
	case 6: copy_field(r->data, c->channel ? d->names[c->channel - 1] : d->description); break;
	case 14: r->endcode = strcmp(c->data, d->password) ? ErrData : ErrOk; break;
	case 15: break;
	default: r->endcode = ErrNotImpl; break;
	}
}

int WriteFile(void *handle, const void *buffer, uint32_t length, uint32_t *written, void *overlapped)
{
	int i = device_of(handle);
	struct command c;

	if (i < 0 || length < sizeof c)
		return 0;
	memcpy(&c, buffer, sizeof c);
	c.data[DATA_SIZE - 1] = 0;
	answer(&devices[i], &c, &pending[i]);
	has_pending[i] = 1;
	*written = sizeof c;
	return 1;
}

int ReadFile(void *handle, void *buffer, uint32_t length, uint32_t *read, void *overlapped)
{
	int i = device_of(handle);

	if (i < 0 || !has_pending[i] || devices[i].mute || length < sizeof pending[i])
		return 0;
	memcpy(buffer, &pending[i], sizeof pending[i]);
	has_pending[i] = 0;
	*read = sizeof pending[i];
	return 1;
}
