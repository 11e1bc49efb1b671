using System.Windows;

namespace Dazzle
{
    /// <summary>
    /// Message boxes that stay above the other windows.
    /// </summary>
    public class CustomMessageBox
    {
        public static readonly CustomMessageBox MessageBoxProvider = new CustomMessageBox();

        public MessageBoxResult ShowTopMost(string message, MessageBoxButton buttons, MessageBoxImage icon)
        {
            return MessageBox.Show(message, CommonResource.Caption, buttons, icon, MessageBoxResult.None, MessageBoxOptions.DefaultDesktopOnly);
        }
    }
}
