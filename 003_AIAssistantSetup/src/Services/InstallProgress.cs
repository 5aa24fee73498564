/*
 * Carries one progress report: a percentage and the current file.
 */
namespace AIAssistantSetup.Services;

public record InstallProgress(int Percent, string CurrentFile);
