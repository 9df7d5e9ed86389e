/*
 * Describes one synthetic voice by name, language, accent, speaker number and folder.
 */
namespace AIInterpreter.Services;

public sealed record AiVoice(string Name, string Language, string Accent, int Speaker, string Folder);
