using System.IO;

namespace Example
{
    /// <summary>
    /// Loads the plugin into the example world, then runs each line of standard input through the
    /// game's console, one frame per line, until the input ends.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string configPath = args.Length > 0 ? args[0] : Path.Combine(".", "BepInEx", "config");
            GameWorld world = GameWorld.Load(configPath, args.Length > 1 ? args[1] : "English");
            string line;
            while ((line = System.Console.In.ReadLine()) != null)
                world.RunLine(line);
            world.Unload();
            return 0;
        }
    }
}
