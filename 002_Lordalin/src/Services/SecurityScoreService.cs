namespace Lordalin.Analyzers;

/// <summary>Security score of an assessment (named by the console's using aliases).</summary>
public static class SecurityScoreService
{
}

public sealed class SecurityScoreResult
{
}
