// Stand-in for the Recipe Book, another mod that Tidekeeper looks for by name: a plugin with a key
// that opens and closes a book of the recipes the player can make. Written from how Tidekeeper's
// LogWheel calls it; loaded only when the host is told to load it.
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace RecipeBook
{
    [BepInPlugin("dalvolin.RecipeBook", "Recipe Book", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static bool Open;
        public static ConfigEntry<KeyboardShortcut> Key;

        private void Awake()
        {
            Key = Config.Bind("General", "Key", new KeyboardShortcut(KeyCode.I), "Opens and closes the Recipe Book.");
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (!Key.Value.IsDown()) return;
            if (!Open)
            {
                Nearby.Forget();
                Book.Refresh(Player.m_localPlayer);
            }
            Open = !Open;
        }

        private void OnGUI()
        {
            if (Open) GUI.Label(new Rect(760f, 100f, 400f, 40f), "Recipe Book: " + Book.Known + " recipes", GUI.skin.label);
        }
    }

    public static class Book
    {
        public static int Known;

        // The recipes the database has open.
        public static void Refresh(Player p)
        {
            Known = ObjectDB.instance != null ? ObjectDB.instance.m_recipes.Count(r => r != null && r.m_enabled) : 0;
        }
    }

    public static class Nearby
    {
        // Forgets the stations seen near the player; this stand-in keeps none.
        public static void Forget() { }
    }
}
