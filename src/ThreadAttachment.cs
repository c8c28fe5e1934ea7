/*
 * Describes one thread attachment by id and name, with an optional key and error.
 */
namespace Melronex.Browser;

public sealed record ThreadAttachment(string Id, string Name, string? Key = null, string? Error = null);
