/*
 * Distinguishes a keybinding being registered from one being unregistered.
 */
namespace Runic.Foundation.Core
{
    public enum KeybindingChangeKind
    {
        Registered,

        Unregistered
    }
}
