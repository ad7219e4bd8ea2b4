/*
 * Stand-in for Silicon Labs' USBXpress driver (SiUSBXp.dll), the E-Link USB bridges and the
 * ergometers on their lanes. It is not the real driver and drives no hardware: it holds the
 * bridges and machines of a text file in memory and answers the library's frames as the
 * E-Link does. Built by stubs/SiUSBXp.targets into an ELF shared library named SiUSBXp.dll.
 *
 * The file is the one named by SIUSBXP_DEVICES, else SiUSBXp.devices in the current folder, read
 * again at each SI_GetNumDevices and SI_Open; no file means no bridge. Lines starting with # are
 * comments; the others are
 *   link SERIAL DESCRIPTION...
 *   unit SERIAL PRODUCT LANE YEAR WEEK VERSION WEIGHT DRAG STATE BATTERY_LOW STROKE_FINISH
 *        DISTANCE TIME HEART_RATE STROKES STROKE_RATE SPEED STROKE_LENGTH    (one line)
 * a unit belonging to the link above it. With SIUSBXP_TRACE set, frames go to stderr in hex.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum { SUCCESS = 0, INVALID_HANDLE = 1, INVALID_PARAMETER = 6, DEVICE_NOT_FOUND = 0xFF };
enum { MAX_LINKS = 8, MAX_UNITS = 32 };

typedef struct {
	int serial, product, lane, year, week, major, minor, weight, drag, state;
	int battery_low, stroke_finish, switched_off, target_mode;
	int distance;					/* tenths of a metre */
	int minutes, seconds, tenths, heart_rate, strokes, stroke_rate;
	int speed;						/* hundredths of m/s */
	int stroke_length;				/* mm */
	uint8_t target[3];
} Unit;

typedef struct {
	char serial[64], description[128];
	Unit units[MAX_UNITS];
	int unit_count, open;
	uint8_t reply[8];
	int reply_length;
} Link;

static Link links[MAX_LINKS];
static int link_count;

static int scaled(const char *text, int factor)
{
	return (int)(strtod(text, NULL) * factor + 0.5);
}

static void load_devices(void)
{
	const char *path = getenv("SIUSBXP_DEVICES");
	FILE *file = fopen(path ? path : "SiUSBXp.devices", "r");
	char line[512];
	link_count = 0;
	if(!file)
		return;
	while(fgets(line, sizeof line, file))
	{
		line[strcspn(line, "\r\n")] = 0;
		char *word = strtok(line, " \t");
		if(!word || word[0] == '#')
			continue;
		if(!strcmp(word, "link") && link_count < MAX_LINKS)
		{
			Link *link = &links[link_count++];
			memset(link, 0, sizeof *link);
			snprintf(link->serial, sizeof link->serial, "%s", strtok(NULL, " \t") ? : "");
			snprintf(link->description, sizeof link->description, "%s", strtok(NULL, "") ? : "");
		}
		else if(!strcmp(word, "unit") && link_count > 0 && links[link_count - 1].unit_count < MAX_UNITS)
		{
			char *field[18];
			int count = 0;
			while(count < 18 && (field[count] = strtok(NULL, " \t")))
				count++;
			if(count < 18)
				continue;
			Unit *unit = &links[link_count - 1].units[links[link_count - 1].unit_count++];
			memset(unit, 0, sizeof *unit);
			unit->serial = atoi(field[0]);
			unit->product = atoi(field[1]);
			unit->lane = atoi(field[2]);
			unit->year = atoi(field[3]);
			unit->week = atoi(field[4]);
			sscanf(field[5], "%d.%d", &unit->major, &unit->minor);
			unit->weight = atoi(field[6]);
			unit->drag = atoi(field[7]);
			unit->state = atoi(field[8]);
			unit->battery_low = atoi(field[9]);
			unit->stroke_finish = atoi(field[10]);
			unit->distance = scaled(field[11], 10);
			sscanf(field[12], "%d:%d.%d", &unit->minutes, &unit->seconds, &unit->tenths);
			unit->heart_rate = atoi(field[13]);
			unit->strokes = atoi(field[14]);
			unit->stroke_rate = atoi(field[15]);
			unit->speed = scaled(field[16], 100);
			unit->stroke_length = scaled(field[17], 1000);
		}
	}
	fclose(file);
}

static Link *open_link(void *handle)
{
	intptr_t index = (intptr_t)handle - 1;
	return (index >= 0 && index < link_count && links[index].open) ? &links[index] : NULL;
}

static void trace(char direction, const uint8_t *bytes, int length)
{
	if(!getenv("SIUSBXP_TRACE"))
		return;
	fputc(direction, stderr);
	for(int index = 0; index < length; index++)
		fprintf(stderr, " %02X", bytes[index]);
	fputc('\n', stderr);
}

static uint8_t bcd(int value)
{
	return (uint8_t)((value / 10 % 10) << 4 | value % 10);
}

static uint8_t status_byte(const Unit *unit)
{
	return (uint8_t)(unit->battery_low << 7 | unit->stroke_finish << 6 | unit->switched_off << 5
		| (unit->target_mode == 1) << 4 | (unit->state & 0x07));
}

static void command(Link *link, const uint8_t *frame)
{
	for(int index = 0; index < link->unit_count; index++)
	{
		Unit *unit = &link->units[index];
		switch(frame[2])
		{
			case 0x01:
				if(frame[3] == 1 || frame[3] == 2)
					unit->switched_off = frame[3] == 2;
				break;
			case 0x02:
				if(unit->serial == frame[3] * 256 + frame[4])
					unit->lane = frame[5];
				break;
			case 0x03:
			case 0x04:
				memcpy(unit->target, frame + 3, 3);
				unit->target_mode = frame[2] == 0x03 ? 2 : 1;
				break;
			case 0x05:
				unit->state = 2;
				break;
			case 0x06:
				if(unit->lane == frame[3] && frame[4] >= 20 && frame[4] <= 100)
					unit->weight = frame[4];
				break;
		}
	}
}

static void request(Link *link, const uint8_t *frame)
{
	Unit *unit = NULL;
	uint8_t *p = link->reply + 3;
	memcpy(link->reply, frame, 3);
	link->reply_length = 3;
	for(int index = 0; index < link->unit_count && !unit; index++)
		if(link->units[index].lane == (frame[2] & 0x0F))
			unit = &link->units[index];
	if(!unit)
		return;
	int minutes = unit->minutes, distance = unit->distance;
	switch(frame[2] >> 4)
	{
		case 1: p[0] = unit->serial >> 8; p[1] = unit->serial & 0xFF; p[2] = 0; p[3] = unit->product; break;
		case 2: p[0] = unit->year; p[1] = unit->week; p[2] = bcd(unit->major); p[3] = bcd(unit->minor); break;
		case 3: p[0] = unit->target_mode << 4; memcpy(p + 1, unit->target, 3); break;
		case 4: p[0] = status_byte(unit); p[1] = bcd(distance / 10000); p[2] = bcd(distance / 100); p[3] = bcd(distance); break;
		case 5: p[0] = unit->heart_rate; p[1] = bcd(minutes / 10);
			p[2] = (uint8_t)(minutes % 10 << 4 | unit->seconds / 10); p[3] = (uint8_t)(unit->seconds % 10 << 4 | unit->tenths); break;
		case 6: p[0] = unit->strokes >> 8; p[1] = unit->strokes & 0xFF; p[2] = unit->stroke_rate; p[3] = unit->drag; break;
		case 7: p[0] = unit->speed >> 8; p[1] = unit->speed & 0xFF; p[2] = unit->stroke_length >> 8; p[3] = unit->stroke_length & 0xFF; break;
		case 8: p[0] = unit->weight; p[1] = p[2] = p[3] = 0; break;
		case 9: p[0] = status_byte(unit); p[1] = distance >> 8 & 0xFF; p[2] = distance & 0xFF; p[3] = (unit->speed + 5) / 10; break;
		default: return;
	}
	link->reply[7] = (uint8_t)(p[0] + p[1] + p[2] + p[3]);
	link->reply_length = 8;
}

int SI_GetNumDevices(int *numDevices)
{
	load_devices();
	*numDevices = link_count;
	return SUCCESS;
}

int SI_GetProductString(int deviceNumber, char *deviceString, int options)
{
	if(deviceNumber < 0 || deviceNumber >= link_count)
		return DEVICE_NOT_FOUND;
	if(options != 0 && options != 1)
		return INVALID_PARAMETER;
	strcpy(deviceString, options == 0 ? links[deviceNumber].serial : links[deviceNumber].description);
	return SUCCESS;
}

int SI_Open(int deviceNumber, void **handle)
{
	load_devices();
	if(deviceNumber < 0 || deviceNumber >= link_count)
		return DEVICE_NOT_FOUND;
	links[deviceNumber].open = 1;
	*handle = (void *)(intptr_t)(deviceNumber + 1);
	return SUCCESS;
}

int SI_Close(void *handle)
{
	Link *link = open_link(handle);
	if(!link)
		return INVALID_HANDLE;
	link->open = 0;
	return SUCCESS;
}

int SI_SetBaudRate(void *handle, int baudRate)
{
	return open_link(handle) ? SUCCESS : INVALID_HANDLE;
}

int SI_SetTimeouts(int readTimeout, int writeTimeout)
{
	return SUCCESS;
}

int SI_FlushBuffers(void *handle, uint8_t flushTransmit, uint8_t flushReceive)
{
	Link *link = open_link(handle);
	if(!link)
		return INVALID_HANDLE;
	link->reply_length = 0;
	return SUCCESS;
}

int SI_Write(void *handle, uint8_t *buffer, int bytesToWrite, int *bytesWritten, void *flag)
{
	Link *link = open_link(handle);
	if(!link)
		return INVALID_HANDLE;
	trace('>', buffer, bytesToWrite);
	if(bytesToWrite == 8)
	{
		command(link, buffer);
		memcpy(link->reply, buffer, 8);
		link->reply_length = 8;
	}
	else if(bytesToWrite == 3)
		request(link, buffer);
	*bytesWritten = bytesToWrite;
	return SUCCESS;
}

int SI_Read(void *handle, uint8_t *buffer, int bytesToRead, int *bytesReturned, void *flag)
{
	Link *link = open_link(handle);
	if(!link)
		return INVALID_HANDLE;
	*bytesReturned = link->reply_length < bytesToRead ? link->reply_length : bytesToRead;
	memcpy(buffer, link->reply, *bytesReturned);
	trace('<', buffer, *bytesReturned);
	link->reply_length = 0;
	return SUCCESS;
}
