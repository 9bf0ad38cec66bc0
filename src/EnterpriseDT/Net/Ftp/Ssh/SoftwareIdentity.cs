using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EnterpriseDT.Net.Ssh.Routrek.SSHC;
using SshWire;

namespace EnterpriseDT.Net.Ftp.Ssh
{
    public class SoftwareIdentity
    {
        internal static Version DefaultVersion = new Version(1, 0);

        /// <summary>
        /// Gets or sets the software name.
        /// </summary>
        /// <value>The name of the software.</value>
        public string SoftwareName { get; set; }
        /// <summary>
        /// Gets or sets the software version.
        /// </summary>
        /// <value>The software version.</value>
        public string SoftwareVersion { get; set; }
        /// <summary>
        /// Gets or sets the software edition.
        /// </summary>
        /// <value>The software edition.</value>
        public string SoftwareEdition { get; set; }
        /// <summary>
        /// Gets or sets the API version.
        /// </summary>
        /// <value>The API version.</value>
        public string APIVersion { get; set; }
        /// <summary>
        /// Gets or sets the ID of the instance.
        /// </summary>
        /// <value>The ID of the instance.</value>
        public string InstanceID { get; set; }

        public SoftwareIdentity() { }
        /// <summary>
        /// Reads the five strings in the same order ToByteArray writes them; both sides must keep
        /// this order.
        /// </summary>
        internal SoftwareIdentity(SSHDataReader reader)
        {
            SoftwareName = Encoding.UTF8.GetString(reader.ReadString());
            SoftwareVersion = Encoding.UTF8.GetString(reader.ReadString());
            SoftwareEdition = Encoding.UTF8.GetString(reader.ReadString());
            APIVersion = Encoding.UTF8.GetString(reader.ReadString());
            InstanceID = Encoding.UTF8.GetString(reader.ReadString());
        }

        /// <summary>
        /// Builds the packet as the body length first, then the type byte, the message id and each
        /// section. Each step is queued with its byte size so the length can be summed before
        /// anything is written.
        /// </summary>
        internal byte[] ToByteArray(string prefix, byte messageType, int messageId)
        {
            // Each entry pairs the number of bytes a write will add with the write itself, so the
            // order of the list is the order on the wire.
            List<Tuple<int, Action>> actions = new List<Tuple<int, Action>>();
            PacketWriter buffer = new PacketWriter();
            actions.Add(new Tuple<int, Action>(1, () => buffer.WriteByte(messageType)));
            actions.Add(new Tuple<int, Action>(4, () => buffer.WriteUInt32(messageId)));
            // A null prefix is left out entirely, not written as an empty string, so the length
            // and layout change with it.
            if (prefix != null)
            {
                AppendSectionToBuffer(prefix, actions, buffer);
            }
            AppendSectionToBuffer(SoftwareName, actions, buffer);
            AppendSectionToBuffer(SoftwareVersion, actions, buffer);
            AppendSectionToBuffer(SoftwareEdition, actions, buffer);
            AppendSectionToBuffer(APIVersion, actions, buffer);
            AppendSectionToBuffer(InstanceID, actions, buffer);

            // The length field is the sum of the queued sizes: for example 1 + 4 for type and id,
            // plus 4 + n for each string. It must be written before the queued writes run.
            buffer.WriteUInt32(actions.Sum(t => t.Item1));
            foreach (Tuple<int, Action> tuple in actions)
            {
                tuple.Item2();
            }

            return buffer.ToByteArray();
        }

        /// <summary>
        /// Queues one UTF-8 string as a 4-byte length followed by its bytes, so its size is 4 plus
        /// the encoded byte count, not the character count. A null section throws here, because
        /// GetBytes rejects null.
        /// </summary>
        private static void AppendSectionToBuffer(string data, List<Tuple<int, Action>> actions, PacketWriter buffer)
        {
            byte[] tdata = Encoding.UTF8.GetBytes(data);
            actions.Add(new Tuple<int, Action>(4 + tdata.Length, () => buffer.WriteString(tdata)));
        }

        /// <summary>
        /// Converts the <see cref="T:EnterpriseDT.Net.Ftp.Ssh.SoftwareIdentity"/> instance to a human-readable string.
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder(base.ToString());
            // The fields are appended with no separator between one value and the next label.
            builder.Append(Environment.NewLine).Append("softwareName=").Append(SoftwareName)
                .Append("softwareVersion=").Append(SoftwareVersion)
                .Append("softwareEdition=").Append(SoftwareEdition)
                .Append("apiVersion=").Append(APIVersion)
                .Append("instanceID=").Append(InstanceID);

            return builder.ToString();
        }
    }
}
