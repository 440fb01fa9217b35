/*
 * Returns an element's parent, taking it from the visual tree for Visual and Visual3D objects and
 * from the logical tree for anything else; null input gives null.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace IxroVex.Utils
{
    /// <summary>在视觉树/逻辑树之间向上查找父节点。</summary>
    internal static class WpfTreeHelper
    {
        public static DependencyObject GetVisualOrLogicalParent(DependencyObject d)
        {
            if (d is null) return null;
            if (d is Visual || d is Visual3D)
            {
                return VisualTreeHelper.GetParent(d);
            }

            return LogicalTreeHelper.GetParent(d);
        }
    }
}
