/*
 * Stand-in for the program whose memory MemoryUtil reads. Built non-PIE (gcc -no-pie), it keeps its
 * data in globals, which lie below 4 GiB, where ProcessMemory's 32-bit addresses reach. It prints
 * the address of each value as "NAME 0xADDRESS", then sleeps until it is killed:
 * - text: the null-terminated UTF-16 string "Hello, memory";
 * - number: the 32-bit integer 1234;
 * - pointer: a 4-byte pointer that leads to number through the offsets 0x4 and 0x8.
 */
#include <stdint.h>
#include <stdio.h>
#include <uchar.h>
#include <unistd.h>

// The last link: number lies 8 bytes into it.
struct Second
{
	uint32_t unused[2];
	int32_t number;
};

// The first link: the address of the last one lies 4 bytes into it.
struct First
{
	uint32_t unused;
	uint32_t second;
};

char16_t text[] = u"Hello, memory";
struct Second second = { { 0, 0 }, 1234 };
struct First first;
uint32_t pointer;

int main(void)
{
	first.second = (uint32_t)(uintptr_t)&second;
	pointer = (uint32_t)(uintptr_t)&first;

	printf("text 0x%lx\n", (unsigned long)(uintptr_t)text);
	printf("number 0x%lx\n", (unsigned long)(uintptr_t)&second.number);
	printf("pointer 0x%lx\n", (unsigned long)(uintptr_t)&pointer);
	fflush(stdout);

	for (;;)
	{
		pause();
	}
}
