/*
 * Pairs an outcome with its items; Fail builds the Failed case with an empty list plus the error.
 */
using AIAssistantClient.Models;

namespace AIAssistantClient.Services;

public sealed record CompanyProjectsResult(
    CompanyProjectsOutcome Outcome,
    IReadOnlyList<CompanyProject> Items,
    string? Error)
{
    public static CompanyProjectsResult Fail(string error)
        => new(CompanyProjectsOutcome.Failed, Array.Empty<CompanyProject>(), error);
}
