/*
 * Permits editing on untouched natural ground, and otherwise only when the chunk is loaded and its
 * primary sync is valid, built and settled.
 */
namespace TunnelheimBuildingFix
{
    public static class CanalReadiness
    {
        public static bool CanEdit(bool saved, bool registered, bool loaded, bool primary, bool valid, bool built, bool pending, bool unreadable)
        {
            if (!saved && !registered && !primary) return true; // natural ground
            return loaded && primary && valid && built && !pending && !unreadable;
        }
    }
}
