/*
 * Defines the languages the other party may speak. Each has a code, a Chinese display name and a
 * short sample sentence that the self-test, the voice preview and the AI connection test use.
 */
namespace AIInterpreter.Models;

public sealed record TranslationLanguage(string Code, string Name, string Sample)
{
    public override string ToString() => Name;

    /// <summary>
    /// An unknown code falls back to the first entry, so the order of All matters.
    /// </summary>
    public static TranslationLanguage FromCode(string code) => All.FirstOrDefault(l => l.Code == code) ?? All[0];

    public static IReadOnlyList<TranslationLanguage> All { get; } = new TranslationLanguage[]
    {
        new TranslationLanguage("en", "英语", "Hello, how are you today?"),
        new TranslationLanguage("ru", "俄语", "Здравствуйте, как у вас дела сегодня?"),
        new TranslationLanguage("es", "西班牙语", "Hola, ¿cómo está usted hoy?")
    };
}
