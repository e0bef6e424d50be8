/*
 * Maps a nation to its display name, motto text and crest asset path. Each method tests only for
 * AllianceB, so None and AllianceA both get the Ardeval values.
 */
namespace Valberex.Shared
{
    public static class NationInfo
    {
        public static string Name(Nation nation) => nation == Nation.AllianceB ? "Karvhal" : "Ardeval";

        public static string Motto(Nation nation) => nation == Nation.AllianceB
            ? "Taç dünyayı bir kez yaktı. Parçaları dağıt, özgür kal."
            : "Tacı yeniden dövelim, düzen geri gelsin.";

        public static string Crest(Nation nation) => nation == Nation.AllianceB ? "Crests/karvhal" : "Crests/ardeval";
    }
}
