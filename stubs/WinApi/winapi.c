/* Stand-in for the Windows calls Mono lacks on the installer's paths: shell32's CommandLineToArgvW and kernel32's LocalFree
   (used by BootstrapperCore's Command.GetCommandLineArgs), and kernel32's GetVersionEx and GetProductInfo (used by 007's
   OSHelpers and WIN_EDITIONS). The Windows version comes from the setting WINDOWS_VERSION ("major.minor[.servicepack]",
   default 10.0), the product type from WINDOWS_PRODUCT (default 0x30, Professional). Mapped with <dllmap>. */
#include <stdint.h>
#include <stdlib.h>
#include <stdio.h>
#include <string.h>

typedef uint16_t wchar;

/* Splits a command line as Windows does (blanks separate, double quotes group, \" is a quote). One block: the
   pointer table, then the strings; LocalFree releases it. */
wchar **CommandLineToArgvW(const wchar *line, int *argc)
{
	size_t n = 0;
	while (line[n]) n++;
	wchar **argv = malloc((n / 2 + 2) * sizeof(wchar *) + (n + 1) * 2 * sizeof(wchar));
	wchar *out = (wchar *)(argv + n / 2 + 2);
	int count = 0, quoted = 0;
	const wchar *p = line;
	for (;;) {
		while (*p == ' ' || *p == '\t') p++;
		if (!*p) break;
		argv[count++] = out;
		while (*p && (quoted || (*p != ' ' && *p != '\t'))) {
			if (*p == '\\' && p[1] == '"') { *out++ = '"'; p += 2; }
			else if (*p == '"') { quoted = !quoted; p++; }
			else *out++ = *p++;
		}
		*out++ = 0;
	}
	argv[count] = NULL;
	*argc = count;
	return argv;
}

void *LocalFree(void *memory)
{
	free(memory);
	return NULL;
}

typedef struct {
	int32_t size;
	uint32_t major, minor, build, platform;
	char csd[128];
	uint16_t spMajor, spMinor, suite;
	uint8_t productType, reserved;
} OsVersionInfoEx;

int GetVersionEx(OsVersionInfoEx *info)
{
	const char *setting = getenv("WINDOWS_VERSION");
	unsigned major, minor, sp = 0;
	if (!setting || !*setting) setting = "10.0";
	if (sscanf(setting, "%u.%u.%u", &major, &minor, &sp) < 2) return 0;
	info->major = major;
	info->minor = minor;
	info->build = 0;
	info->platform = 2;
	snprintf(info->csd, sizeof info->csd, sp ? "Service Pack %u" : "", sp);
	info->spMajor = sp;
	info->spMinor = 0;
	info->productType = 1;
	return 1;
}

int GetProductInfo(int major, int minor, int spMajor, int spMinor, int *type)
{
	const char *setting = getenv("WINDOWS_PRODUCT");
	*type = setting && *setting ? (int)strtol(setting, NULL, 0) : 0x30;
	return 1;
}
