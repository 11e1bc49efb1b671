/*
 * Plain data for one shortcut: separate Start menu and desktop names and paths, icon, target,
 * arguments and description.
 */
namespace Dazzle.Model
{
    public class StartMenuEntry
    {
        public string StartMenuName;
        public string DesktopName;
        public IIcon Icon;

        public string PathUnderProgramsMenu;
        public string PathUnderDesktop;

        public string Shortcut;
        public string ShortcutArgs;
        public string Description;
    }
}
