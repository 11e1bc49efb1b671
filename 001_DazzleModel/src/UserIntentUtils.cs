/*
 * Treats every user intent as foreground except Background, Automation, Unknown and Logoff, so any
 * other value counts as foreground.
 */
namespace Dazzle.Model
{
    public static class UserIntentUtils
    {
        public static bool IsForeground(this UserIntent intent)
        {
            return !(intent == UserIntent.Background
                || intent == UserIntent.Automation
                || intent == UserIntent.Unknown
                || intent == UserIntent.Logoff);
        }
    }
}
