/*
 * Positional record holding a tool name and description, compared by value on both.
 */
namespace AIAssistantClient.Models;

public record PageToolSchema(string Name, string Description);
