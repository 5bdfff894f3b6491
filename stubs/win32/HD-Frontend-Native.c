/*
 * Stand-in for the product's native frontend library HD-Frontend-Native.dll (not part of this code).
 * Only the entry point that LegacyMode declares: CheckHyperV reports whether a hypervisor runs beneath
 * this machine, read from the CPU's hypervisor-present bit (CPUID leaf 1, ECX bit 31): 1 if so, else 0.
 */
#include <cpuid.h>

int CheckHyperV(void)
{
    unsigned int eax, ebx, ecx, edx;
    if (!__get_cpuid(1, &eax, &ebx, &ecx, &edx))
        return 0;
    return (ecx >> 31) & 1;
}
