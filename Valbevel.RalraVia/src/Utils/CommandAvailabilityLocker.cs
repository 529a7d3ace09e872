/*
 * Keeps one process-wide flag that callers set with Lock, clear with UnLock and read through
 * IsLocked.
 */
namespace Valbevel.RalraVia.Utils
{
    public static class CommandAvailabilityLocker
    {
        private static bool _isLocked = false;
        public static bool IsLocked => _isLocked;

        public static void Lock()
        {
            _isLocked = true;
        }
        public static void UnLock()
        {
             _isLocked = false;
        }
    }
}
