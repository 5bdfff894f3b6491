/*
 * Stand-in for the product's native frontend library HD-Frontend-Native.dll (not part of this code).
 * Only the entry point that LegacyMode declares: CheckHyperV reports whether a hypervisor runs beneath
 * this machine, read on x86 from the CPU's hypervisor-present bit (CPUID leaf 1, ECX bit 31), elsewhere
 * from what the kernel shows of one (/sys/hypervisor/type, the device tree's hypervisor node): 1 if so, else 0.
 */
#if defined(__i386__) || defined(__x86_64__)
#include <cpuid.h>

int CheckHyperV(void)
{
    unsigned int eax, ebx, ecx, edx;
    if (!__get_cpuid(1, &eax, &ebx, &ecx, &edx))
        return 0;
    return (ecx >> 31) & 1;
}
#else
#include <unistd.h>

int CheckHyperV(void)
{
    return access("/sys/hypervisor/type", F_OK) == 0 || access("/proc/device-tree/hypervisor", F_OK) == 0;
}
#endif
