// Stand-in for the host (the game): the special crests of its gameplay settings (set by the host).
namespace GlobalSettings
{
    public static class Gameplay
    {
        public static ToolCrest CursedCrest, CloaklessCrest, HunterCrest, HunterCrest2, HunterCrest3;
    }
}
