/*
 * Picks interface text by language: Tr returns the English string when Current is English,
 * otherwise the Russian one.
 */
namespace TSTerrainGenerator.Core
{
    /// <summary>UI strings helper.</summary>
    public static class Loc
    {
        public static UiLanguage Current { get; set; }
        public static bool IsEn => Current == UiLanguage.English;
        public static string Tr(string en, string ru) => Current == UiLanguage.English ? en : ru;
    }
}
