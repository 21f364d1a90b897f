/* Stand-in for libusb-1.0 with attached instruments, built as libusb-1.0.so.0 and loaded in place of
 * Debian's through LD_LIBRARY_PATH. It has one device (vendor 0x1A45, product 0x8001) for each
 * host:port in USBDEVICE_INSTRUMENTS (comma-separated), whose bulk endpoints relay to that
 * instrument stand-in over TCP: OUT 0x02 takes [length][payload][LF] and sends payload and LF; IN
 * 0x81 returns the next reply line framed the same way. Only the calls LibUsbDotNet makes. */
#include <netdb.h>
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/types.h>
#include <unistd.h>

#define MAX_DEVICES 8
#define LIBUSB_ERROR_IO (-1)
#define LIBUSB_ERROR_INVALID_PARAM (-2)
#define LIBUSB_ERROR_NO_DEVICE (-4)
#define LIBUSB_ERROR_TIMEOUT (-7)

struct libusb_device {
	uint8_t bus, address;
	char host[128];
	char port[16];
};

struct libusb_device_handle {
	int fd;
};

static struct libusb_device devices[MAX_DEVICES];
static struct libusb_device *device_list[MAX_DEVICES + 1];

int libusb_init(void **context)
{
	if (context)
		*context = devices;
	return 0;
}

ssize_t libusb_get_device_list(void *context, struct libusb_device ***list)
{
	const char *setting = getenv("USBDEVICE_INSTRUMENTS");
	char entries[1024];
	char *entry, *rest;
	int n = 0;

	snprintf(entries, sizeof entries, "%s", setting ? setting : "");
	for (entry = strtok_r(entries, ",", &rest); entry && n < MAX_DEVICES; entry = strtok_r(NULL, ",", &rest)) {
		char *colon = strrchr(entry, ':');
		if (!colon)
			continue;
		*colon = 0;
		devices[n].bus = 1;
		devices[n].address = (uint8_t)(n + 1);
		snprintf(devices[n].host, sizeof devices[n].host, "%s", entry);
		snprintf(devices[n].port, sizeof devices[n].port, "%s", colon + 1);
		device_list[n] = &devices[n];
		n++;
	}
	device_list[n] = NULL;
	*list = device_list;
	return n;
}

void libusb_free_device_list(struct libusb_device **list, int unref_devices)
{
}

int libusb_get_device_descriptor(struct libusb_device *device, uint8_t *descriptor)
{
	memset(descriptor, 0, 18);
	descriptor[0] = 18;		/* bLength */
	descriptor[1] = 1;		/* device descriptor */
	descriptor[3] = 2;		/* USB 2.00 */
	descriptor[7] = 64;		/* bMaxPacketSize0 */
	descriptor[8] = 0x45;	/* idVendor 0x1A45 */
	descriptor[9] = 0x1A;
	descriptor[10] = 0x01;	/* idProduct 0x8001 */
	descriptor[11] = 0x80;
	descriptor[17] = 1;		/* one configuration */
	return 0;
}

uint8_t libusb_get_bus_number(struct libusb_device *device)
{
	return device->bus;
}

uint8_t libusb_get_device_address(struct libusb_device *device)
{
	return device->address;
}

int libusb_open(struct libusb_device *device, struct libusb_device_handle **handle)
{
	struct addrinfo hints = { 0 }, *found, *a;
	int fd = -1;

	hints.ai_socktype = SOCK_STREAM;
	if (getaddrinfo(device->host, device->port, &hints, &found) != 0)
		return LIBUSB_ERROR_NO_DEVICE;
	for (a = found; a && fd < 0; a = a->ai_next) {
		fd = socket(a->ai_family, a->ai_socktype, a->ai_protocol);
		if (fd >= 0 && connect(fd, a->ai_addr, a->ai_addrlen) != 0) {
			close(fd);
			fd = -1;
		}
	}
	freeaddrinfo(found);
	if (fd < 0)
		return LIBUSB_ERROR_NO_DEVICE;
	*handle = malloc(sizeof **handle);
	(*handle)->fd = fd;
	return 0;
}

void libusb_close(struct libusb_device_handle *handle)
{
	close(handle->fd);
	free(handle);
}

int libusb_claim_interface(struct libusb_device_handle *handle, int interface_number)
{
	return 0;
}

int libusb_release_interface(struct libusb_device_handle *handle, int interface_number)
{
	return 0;
}

/* Reads one reply line, without its LF, into line; returns its length or a libusb error. */
static int read_line(int fd, uint8_t *line, int max, unsigned timeout)
{
	struct pollfd p = { fd, POLLIN, 0 };
	int n = 0;
	uint8_t c;

	for (;;) {
		int ready = poll(&p, 1, timeout ? (int)timeout : -1);
		if (ready == 0)
			return LIBUSB_ERROR_TIMEOUT;
		if (ready < 0 || recv(fd, &c, 1, 0) != 1)
			return LIBUSB_ERROR_IO;
		if (c == '\n')
			return n;
		if (n < max)
			line[n++] = c;
	}
}

int libusb_bulk_transfer(struct libusb_device_handle *handle, unsigned char endpoint, uint8_t *data,
	int length, int *transferred, unsigned int timeout)
{
	*transferred = 0;
	if (endpoint == 0x02) {
		int payload = length >= 2 ? data[0] - 1 : -1;
		if (payload < 0 || payload > length - 2)
			return LIBUSB_ERROR_INVALID_PARAM;
		if (send(handle->fd, data + 1, (size_t)payload + 1, MSG_NOSIGNAL) != payload + 1)
			return LIBUSB_ERROR_IO;
		*transferred = length;
		return 0;
	}
	if (endpoint == 0x81) {
		int n = length >= 2 ? read_line(handle->fd, data + 1, length - 2, timeout) : LIBUSB_ERROR_INVALID_PARAM;
		if (n < 0)
			return n;
		data[0] = (uint8_t)(n + 1);
		data[n + 1] = '\n';
		*transferred = n + 2;
		return 0;
	}
	return LIBUSB_ERROR_INVALID_PARAM;
}
