// Stand-in for the game: the launcher installs it as the release's executable and starts it.
// It only tells where it was started from, so a run shows that the game launched.
using System;

internal static class Game
{
    private static void Main()
    {
        Console.WriteLine("Stand-in game started: " + Environment.GetCommandLineArgs()[0] +
            " in " + Environment.CurrentDirectory);
    }
}
