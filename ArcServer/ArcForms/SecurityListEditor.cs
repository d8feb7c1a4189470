/*
 * Gives property grid entries a modal editor that opens SecurityPolicyWindow.
 * ExcludedSourceNetworks on ManagedIpFeedSettings is edited as a plain string. Any other property
 * is edited on the SecurityCfg that owns it, and the new value is read back through the property
 * descriptor.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms.Design;
using ArcEngine.ArcServerConfig;

namespace ArcServer.ArcForms
{
    public sealed class SecurityListEditor : UITypeEditor
    {
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }

        /// <summary>
        /// Returns the original value when there is no descriptor, no owning SecurityCfg, or the
        /// dialog is not accepted with OK. Without an editor service, such as outside a property
        /// grid, the dialog is shown directly.
        /// </summary>
        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            if (context == null || context.PropertyDescriptor == null) return value;
            var editorService = provider?.GetService(typeof(IWindowsFormsEditorService)) as IWindowsFormsEditorService;
            if (context.PropertyDescriptor.ComponentType == typeof(ManagedIpFeedSettings) &&
                context.PropertyDescriptor.Name == "ExcludedSourceNetworks")
            {
                using (var excluded = new SecurityPolicyWindow((value as string) ?? ""))
                {
                    var accepted = editorService == null
                        ? excluded.ShowDialog() == System.Windows.Forms.DialogResult.OK
                        : editorService.ShowDialog(excluded) == System.Windows.Forms.DialogResult.OK;
                    return accepted ? excluded.ExcludedSourceNetworks : value;
                }
            }
            var security = ResolveConfiguration(context.Instance, context.PropertyDescriptor);
            if (security == null) return value;
            using (var editor = new SecurityPolicyWindow(security, context.PropertyDescriptor.Name))
            {
                var accepted = editorService == null
                    ? editor.ShowDialog() == System.Windows.Forms.DialogResult.OK
                    : editorService.ShowDialog(editor) == System.Windows.Forms.DialogResult.OK;
                // The result is re-read from the SecurityCfg after the window closes rather than
                // taken from the window.
                return accepted ? context.PropertyDescriptor.GetValue(security) : value;
            }
        }

        /// <summary>
        /// Null when the instance is neither a SecurityCfg nor a descriptor reporting one as the
        /// owner.
        /// </summary>
        internal static SecurityCfg ResolveConfiguration(object instance, PropertyDescriptor property)
        {
            return PropertyEditorOwner.Resolve<SecurityCfg>(instance, property);
        }
    }
}
