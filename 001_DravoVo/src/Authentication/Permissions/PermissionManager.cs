using System.Windows;

namespace DravoVo.Authentication.Permissions
{
    /// <summary>
    /// Attaches a permission to an element: an element whose permission is not granted is
    /// disabled (CalendarControl's list and PermissionService.CalendarAppointmentsService).
    /// </summary>
    public static class PermissionManager
    {
        public static readonly DependencyProperty PermissionProperty =
            DependencyProperty.RegisterAttached("Permission", typeof(bool), typeof(PermissionManager),
                new PropertyMetadata(true, (d, e) => (d as UIElement)?.SetCurrentValue(UIElement.IsEnabledProperty, (bool)e.NewValue)));

        public static bool GetPermission(DependencyObject element) => (bool)element.GetValue(PermissionProperty);

        public static void SetPermission(DependencyObject element, bool value) => element.SetValue(PermissionProperty, value);
    }
}
