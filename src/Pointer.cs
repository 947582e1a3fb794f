/*
 * Unlocks and shows the mouse cursor while wanted is true, and hides it again once wanted turns
 * false. The lock state is saved only on the first true call of each showing. Apply is meant to be
 * called repeatedly, because each true call renews the menu cursor's hide override for just 0.1
 * seconds.
 */
using UnityEngine;

namespace LateJoin
{
    internal static class Pointer
    {
        private static bool held;
        private static CursorLockMode savedLock;
        private static bool savedVisible;

        internal static void Apply(bool wanted)
        {
            if (wanted)
            {
                if (!held)
                {
                    held = true;
                    savedLock = Cursor.lockState;
                    savedVisible = Cursor.visible;
                }
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                if (MenuCursor.instance != null)
                {
                    MenuCursor.instance.OverrideHide(0.1f);
                }
            }
            else if (held)
            {
                held = false;
                Cursor.visible = false;
                if (CursorManager.instance != null)
                {
                    // When the game's CursorManager exists, it takes over relocking, so the saved
                    // lock state is restored only when that manager is absent.
                    CursorManager.instance.Unlock(0.05f);
                    return;
                }
                Cursor.lockState = savedLock;
            }
        }
    }
}
