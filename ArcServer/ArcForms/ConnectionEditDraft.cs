using System;
using System.ComponentModel;
using System.IO;
using System.Xml.Serialization;

namespace ArcServer.ArcForms
{
    /// <summary>
    /// A deep copy of a connection list for the Collection Editor. The copy is edited; the
    /// original list is handed back unless the dialog ended with OK after a change.
    /// </summary>
    internal sealed class ConnectionEditDraft
    {
        private readonly object original;

        internal ConnectionEditDraft(Type collectionType, object value)
        {
            original = value;
            Working = Copy(collectionType, value);
        }

        /// <summary>The copy given to the editor.</summary>
        internal object Working { get; private set; }

        /// <summary>True once the dialog has ended and the draft has been settled.</summary>
        internal bool Completed { get; private set; }

        /// <summary>
        /// The value the property should take: the edited copy when the dialog was accepted,
        /// otherwise the original list unchanged.
        /// </summary>
        internal object Complete(bool accepted, object edited)
        {
            Completed = true;
            return accepted ? edited : original;
        }

        /// <summary>
        /// The lists hold plain serializable configuration rows, so an XML round trip gives a
        /// copy that shares no row with the live configuration (ids included).
        /// </summary>
        private static object Copy(Type collectionType, object value)
        {
            if (value == null)
                return Activator.CreateInstance(collectionType);
            var serializer = new XmlSerializer(value.GetType());
            using (var stream = new MemoryStream())
            {
                serializer.Serialize(stream, value);
                stream.Position = 0;
                return serializer.Deserialize(stream);
            }
        }
    }

    /// <summary>
    /// The editor's context while it works on a draft: it reports the owning component and
    /// property as they are, but change notices are not passed on, so the live component hears of
    /// the change once, when the property grid stores the accepted list. Once the draft is
    /// settled, further changes are refused.
    /// </summary>
    internal sealed class ConnectionDraftContext : ITypeDescriptorContext
    {
        private readonly ITypeDescriptorContext context;
        private readonly IServiceProvider services;
        private readonly ConnectionEditDraft draft;

        internal ConnectionDraftContext(ITypeDescriptorContext context, IServiceProvider services, ConnectionEditDraft draft)
        {
            this.context = context;
            this.services = services;
            this.draft = draft;
        }

        public IContainer Container
        {
            get { return context.Container; }
        }

        public object Instance
        {
            get { return context.Instance; }
        }

        public PropertyDescriptor PropertyDescriptor
        {
            get { return context.PropertyDescriptor; }
        }

        public object GetService(Type serviceType)
        {
            return services.GetService(serviceType);
        }

        public bool OnComponentChanging()
        {
            return !draft.Completed;
        }

        public void OnComponentChanged()
        {
        }
    }
}
