/*
 * Shared app mode, "offline" until App sets it from mode.json.
 */
using System;

namespace Bill_Book_Auto_Calculate;

public static class AppMode
{
    public static bool IsOnline => string.Equals(Current, "online", StringComparison.OrdinalIgnoreCase);

    public static string Current { get; internal set; } = "offline";
}
