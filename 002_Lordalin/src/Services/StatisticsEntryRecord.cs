namespace Lordalin.Services;

/// <summary>
/// One stored statistics row: the issued-certificate count for a CA and template pair
/// (the persisted form of an <see cref="Lordalin.Models.IssuedCertCount"/>), as kept in the StatisticsEntry table.
/// </summary>
public sealed record StatisticsEntryRecord(string CaName, string TemplateName, int Count);
