// Stand-in for the game, which is a host program and not part of this project: the launcher starts
// it from the version's folder after CardSyncWindow.SyncCards has written the cards there. It prints
// that folder and the card files under Cards\Characters, Cards\Skins and Cards\Clothing beside it,
// then waits for Enter.
using System;
using System.IO;

namespace VivaProject
{
    public static class Program
    {
        public static void Main()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            Console.WriteLine("Stand-in for the game, running in " + folder);
            foreach (string kind in new[] { "Characters", "Skins", "Clothing" })
            {
                string cards = Path.Combine(folder, "Cards", kind);
                string[] files = Directory.Exists(cards) ? Directory.GetFiles(cards) : new string[0];
                Console.WriteLine("Cards\\" + kind + ": " + files.Length);
                foreach (string file in files)
                {
                    Console.WriteLine("  " + Path.GetFileName(file));
                }
            }

            Console.WriteLine("Press Enter to exit.");
            Console.ReadLine();
        }
    }
}
