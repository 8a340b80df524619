/*
 * Gives the caller one call that sets a WPF element's accessible name.
 */
using System.Windows;
using System.Windows.Automation;

namespace Sellelix.UI;

internal static class AutomationPropertiesHelper
{
    public static void SetName(DependencyObject d, string name) => AutomationProperties.SetName(d, name);
}
