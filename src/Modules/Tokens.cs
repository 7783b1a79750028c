namespace ObbeZo.Modules
{
    /// <summary>The tokens the game derives from an achievement identifier.</summary>
    internal static class Tokens
    {
        internal static string GetAchievementNameToken(string identifier) => $"ACHIEVEMENT_{identifier.ToUpperInvariant()}_NAME";
        internal static string GetAchievementDescriptionToken(string identifier) => $"ACHIEVEMENT_{identifier.ToUpperInvariant()}_DESCRIPTION";
    }

    /// <summary>Registers the mod's English text through R2API.</summary>
    internal static class Language
    {
        internal static void Add(string token, string text) => R2API.LanguageAPI.Add(token, text);
    }
}
