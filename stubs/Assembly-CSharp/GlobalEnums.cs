// Stand-in for the host (the game): its enums.
namespace GlobalEnums
{
    public enum GameState { PLAYING, LOADING, PAUSED }
}
