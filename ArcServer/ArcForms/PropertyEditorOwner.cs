/*
 * Finds the T that owns an edited property: the instance itself if it already is a T, otherwise
 * the owner an ICustomTypeDescriptor reports, otherwise null.
 */
using System.ComponentModel;

namespace ArcServer.ArcForms
{
    internal static class PropertyEditorOwner
    {
        internal static T Resolve<T>(object instance, PropertyDescriptor property) where T : class
        {
            if (instance is T direct) return direct;
            if (instance is ICustomTypeDescriptor descriptor && property != null)
                return descriptor.GetPropertyOwner(property) as T;
            return null;
        }
    }
}
