/*
 * Holds two static string arrays shared process-wide; both start null.
 */
using System.Text.Json;

internal sealed class StringCache {
    internal static string[] Entries;
    internal static string[] Values;
}
