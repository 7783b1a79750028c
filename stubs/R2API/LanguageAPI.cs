// Stand-in for R2API's LanguageAPI: not the real R2API.
namespace R2API
{
    public static partial class LanguageAPI
    {
        public static void Add(string key, string value) => RoR2.Language.SetString(key, value);
    }
}
