/*
 * Adds a Hint button at menu index 3 when a dialog key for this map and room exists; pressing it
 * unpauses and shows that dialog in a mini textbox.
 */
namespace Celeste.Mod.Zallerix;

public class Hint
{
  public static void Load()
  {
    Everest.Events.Level.OnCreatePauseMenuButtons += onCreatePauseMenuButtons;
  }

  public static void Unload()
  {
    Everest.Events.Level.OnCreatePauseMenuButtons -= onCreatePauseMenuButtons;
  }

  private static void onCreatePauseMenuButtons(Level level, TextMenu menu, bool minimal) {
    // Example: SID A/B in room c-04 gives the key A_B_hint_c_04.
    string key = level.Session.Area.GetSID().Replace('/', '_') + "_hint_" + level.Session.Level.Replace('-', '_');
    if (Dialog.Has(key))
      menu.Insert(3, new TextMenu.Button("Hint").Pressed(() =>
      {
        level.Unpause();
        level.Add(new MiniTextbox(key));
      }));
  }
}
