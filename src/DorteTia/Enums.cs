/*
 * Four enums with explicit integer values: NmGroup names ten targets including four browsers,
 * NmState five states, plus popup sizes and repair outcomes.
 */
namespace DorteTia;

internal enum NmGroup
{
    Diag = 0,
    Ceip = 1,
    AppExp = 2,
    Bing = 3,
    AdvertisingId = 4,
    ActivityHistory = 5,
    Chrome = 6,
    Brave = 7,
    Edge = 8,
    Firefox = 9
}

internal enum NmState
{
    Protected = 0,
    NotProtected = 1,
    Partial = 2,
    NotInstalled = 3,
    Absent = 4
}

public enum PopupSize
{
    Small = 0,
    Medium = 1,
    Large = 2
}

internal enum RepairLevel
{
    Ok = 0,
    Warning = 1,
    Failed = 2
}
