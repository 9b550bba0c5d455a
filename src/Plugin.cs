using System;
using System.Threading.Tasks;

namespace VelreTix
{
    // The mod's start, called by the game's mod loader, which also hands on each finished level.
    public static class Plugin
    {
        public static void Start(Action<string> log, Func<Task<bool>> refreshSongs) => Lobby.StartLobby(log, refreshSongs);

        public static void LevelFinished(string levelId, string difficulty, int score)
        {
            if (Lobby.Current) Lobby.Current.Submit(levelId, difficulty, score);
        }
    }
}
