/*
 * Extension methods that move a value across an element's data binding for one dependency
 * property: UpdateTarget rereads the source into the element, and UpdateSource writes the
 * element's value back to the source.
 */
using System.Windows;

namespace apsUtils
{
    public static class BindingExtensions
    {
        /// <summary>
        /// 将指定依赖属性的源绑定刷新到目标
        /// </summary>
        /// <param name="element"></param>
        /// <param name="property"></param>
        public static void UpdateTarget(this FrameworkElement element, DependencyProperty property)
        {
            var be = element.GetBindingExpression(property);
            // Both methods do nothing when the property has no binding, because
            // GetBindingExpression then returns null.
            if (be != null)
                be.UpdateTarget();
        }
        /// <summary>
        /// 将指定依赖属性的目标更新到源
        /// </summary>
        /// <param name="element"></param>
        /// <param name="property"></param>
        public static void UpdateSource(this FrameworkElement element, DependencyProperty property)
        {
            var be = element.GetBindingExpression(property);
            if (be != null)
                be.UpdateSource();
        }
    }
}
