namespace Lordalin.Services;

/// <summary>
/// Outcome of an update check or apply: the <see cref="UpdateStatus"/> reached, a message for the
/// user, and the version offered by the update source when one was read.
/// </summary>
public sealed record UpdateResult(UpdateStatus Status, string Message, string? NewVersion = null);
