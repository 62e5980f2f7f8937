/*
 * Shows a titled notification or cancels the current one.
 */
namespace LorreDor.Helpers
{
    public interface IUIHelper
    {
        void ShowNotification(string title, string msg);
        void CancelNotification();
    }
}
