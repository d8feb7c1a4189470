/*
 * Adapts connection-type enums for property editing: each converter passes its enum type to the
 * shared ProtocolTypeConverter base, supplies readable labels through Label, and limits the
 * drop-down to a curated, ordered list through GetStandardValues. ConvertFrom first checks a few
 * fixed texts and maps them straight to enum values, then hands every other input to the base
 * conversion. The client converter also looks at the object being edited, so one legacy type is
 * offered only when it is already selected.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

namespace ArcInterfaces.Io
{
    public sealed class ClientProtocolTypeConverter : ProtocolTypeConverter
    {
        public ClientProtocolTypeConverter()
            : base(typeof(ClientIoType))
        {
        }

        /// <summary>
        /// Only two texts are caught here, and neither equals the text Label returns for the same
        /// value. "ARC6 Node (PC9X capable)", for example, is not matched and goes to the base
        /// converter.
        /// </summary>
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            string text = value as string;

            if (text != null)
            {
                // The text is trimmed and compared ignoring case, so "  arc6 node " gives Ar6Node.
                // Non-string values skip both checks.
                if (text.Trim().Equals("ARC6 Node", StringComparison.OrdinalIgnoreCase))
                {
                    return ClientIoType.Ar6Node;
                }

                if (text.Trim().Equals("Telnet Spot Feed (Local Users Only)", StringComparison.OrdinalIgnoreCase))
                {
                    return ClientIoType.Telnet;
                }
            }

            // Strings that match neither text, and any non-string value, are converted by the base
            // class.
            return base.ConvertFrom(context, culture, value);
        }

        /// <summary>
        /// The switch unboxes value as ClientIoType, so it expects that enum. A numeric value with
        /// no named case falls to the default and shows its ToString text.
        /// </summary>
        protected override string Label(object value)
        {
            switch ((ClientIoType)value)
            {
                case ClientIoType.Ar6Node:
                    return "ARC6 Node (PC9X capable)";
                case ClientIoType.Arc4Active:
                    return "Legacy - ARC4 Node (Active)";
                case ClientIoType.Arc4Passive:
                    return "Legacy - ARC4 Node (Passive)";
                case ClientIoType.PCxx:
                    return "PCXX / PC9X Node (DXSpider / CC-Cluster)";
                case ClientIoType.Telnet:
                    return "Telnet Spot Feed (Receive Only, Local Users)";
                case ClientIoType.TelnetExtComment:
                    return "RBN / Skimmer Feed";
                case ClientIoType.ReverseBeaconWeb:
                    return "RBN Web (Legacy, N0CALL Only)";
                case ClientIoType.Mirc:
                    return "Legacy - IRC CQDX";
                default:
                    return value.ToString();
            }
        }

        /// <summary>
        /// The list order sets the drop-down order. The six fixed types come first, then
        /// ReverseBeaconWeb when it applies, and Telnet always comes last.
        /// </summary>
        public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            List<ClientIoType> values = new List<ClientIoType>
            {
                ClientIoType.Ar6Node, ClientIoType.PCxx, ClientIoType.Arc4Active,
                ClientIoType.Arc4Passive, ClientIoType.TelnetExtComment, ClientIoType.Mirc
            };
            // A null context, or an instance that is not a ClientIoCfg, leaves current null, so
            // ReverseBeaconWeb is left out.
            ClientIoCfg current = context == null ? null : context.Instance as ClientIoCfg;
            // ReverseBeaconWeb is listed only when the edited configuration already uses it, so an
            // existing setting stays valid without being offered for new entries.
            if (current != null && current.Type == ClientIoType.ReverseBeaconWeb) values.Add(ClientIoType.ReverseBeaconWeb);
            values.Add(ClientIoType.Telnet);
            return new TypeConverter.StandardValuesCollection(values);
        }
    }

    public sealed class ServerProtocolTypeConverter : ProtocolTypeConverter
    {
        public ServerProtocolTypeConverter()
            : base(typeof(ServerIoType))
        {
        }

        /// <summary>
        /// Only "Telnet Users" is mapped here, ignoring case and surrounding spaces; the label for
        /// Telnet is "Telnet Users / Loggers". Any other input goes to the base converter.
        /// </summary>
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            string text = value as string;
            if (text != null)
            {
                if (text.Trim().Equals("Telnet Users", StringComparison.OrdinalIgnoreCase))
                {
                    return ServerIoType.Telnet;
                }
            }

            return base.ConvertFrom(context, culture, value);
        }

        /// <summary>
        /// The server list is fixed at seven values and does not depend on context or on the edited
        /// instance.
        /// </summary>
        public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            return new TypeConverter.StandardValuesCollection(new ServerIoType[]
            {
                ServerIoType.ArxNode, ServerIoType.PCxx, ServerIoType.Arc4Active,
                ServerIoType.Arc4Passive, ServerIoType.ArxClient, ServerIoType.AgwBpqTcp, ServerIoType.Telnet
            });
        }

        protected override string Label(object value)
        {
            switch ((ServerIoType)value)
            {
                case ServerIoType.Telnet:
                    return "Telnet Users / Loggers";
                case ServerIoType.ArxNode:
                    return "ARC6 Nodes (PC9X capable)";
                case ServerIoType.ArxClient:
                    return "ARC6 Clients";
                case ServerIoType.PCxx:
                    return "PCXX / PC9X Node (DXSpider / CC-Cluster)";
                case ServerIoType.AgwBpqTcp:
                    return "AGW / BPQ Packet Engine";
                case ServerIoType.Arc4Active:
                    return "Legacy - ARC4 Nodes (Active)";
                case ServerIoType.Arc4Passive:
                    return "Legacy - ARC4 Nodes (Passive)";
                default:
                    return value.ToString();
            }
        }
    }
}
