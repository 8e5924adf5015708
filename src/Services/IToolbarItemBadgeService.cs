using Xamarin.Forms;

namespace RenleVia.V5.Services
{
    /// <summary>
    /// Draws a badge on a toolbar item. The platform implements it and registers it in the
    /// DependencyService.
    /// </summary>
    public interface IToolbarItemBadgeService
    {
        void SetBadge(Page page, ToolbarItem item, string value, Color backgroundColor, Color textColor);
    }
}
