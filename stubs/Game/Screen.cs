// Stand-in for what the game shows the player (Assembly-CSharp), which can't be had here: popups, speech,
// notices and the game's own messages become lines the host prints as they happen.
using System;

namespace StandIn
{
    public static class Screen
    {
        public static event Action<string> LineShown;

        public static void Show(string line)
        {
            Action<string> handler = LineShown;
            if (handler != null) handler(line);
            else Console.WriteLine(line);
        }
    }
}
