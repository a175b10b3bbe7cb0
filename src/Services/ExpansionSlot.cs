using System.Collections.Generic;

namespace SistemIzleyici.Services;

/// <summary>
/// One entry from the expansion-slot report: the physical card cage on a desktop, or the PCI
/// Express wiring on a laptop.
/// </summary>
/// <param name="InUse">
/// The SMBIOS report is unreliable on real machines: a slot can be reported as unused while
/// its card sits right there in the installed-hardware list. Treat <c>false</c> as
/// "not confirmed", never "confirmed empty".
/// </param>
/// <param name="Devices">
/// What is known to physically sit in this slot — built from results that were matched up
/// by parent/child PCI address, not from the report, which never says which card went
/// where. Empty means unknown, not an empty slot.
/// </param>
public sealed record ExpansionSlot(
    string Name,
    string Type,
    string Width,
    bool? InUse,
    IReadOnlyList<string> Devices);
