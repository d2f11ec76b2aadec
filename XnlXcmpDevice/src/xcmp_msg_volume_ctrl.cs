/*
 * Declares the serialized layouts for volume control requests, replies and broadcasts. Each
 * ToByteArray creates an array of its class's message_size and writes the fields at fixed offsets
 * through AccyUtils. Two-byte fields occupy two consecutive offsets, so every later field shifts
 * by one. None of these classes sends or parses messages.
 */
namespace XnlXcmpDevice
{
    /// <summary>
    /// Six bytes: opcode 0 to 1, attenuator number 2 to 3, function 4 and volume data 5.
    /// </summary>
    public class xcmp_msg_volume_ctrl_request_msg_t
    {
        /// <summary>
        /// Equals message_size, so a request that includes volume data uses the full six bytes.
        /// </summary>
        public const byte INCLUDE_VOLUME_DATA_SIZE = 6;
        public const byte message_size = 6;

        public ushort opcode { get; set; }
        public ushort attenuator_no { get; set; }
        public byte function { get; set; }
        public byte volume_data { get; set; }


        public byte[] ToByteArray()
        {
            byte[] data = new byte[message_size];

            accyUtils.AccyUtils.writeUInt16(data, 0, this.opcode);
            accyUtils.AccyUtils.writeUInt16(data, 2, this.attenuator_no);
            accyUtils.AccyUtils.writeByte(data, 4, this.function);
            accyUtils.AccyUtils.writeByte(data, 5, this.volume_data);

            return data;
        }
    }
    /// <summary>
    /// Seven bytes: the result at offset 2 pushes the attenuator number to 3 to 4, the function to
    /// 5 and the volume data to 6.
    /// </summary>
    public class xcmp_msg_volume_ctrl_reply_msg_t
    {
        /// <summary>
        /// Equals message_size, so a reply that includes volume data uses all seven bytes.
        /// </summary>
        public const byte INCLUDE_VOLUME_DATA_SIZE = 7;
        public const byte message_size = 7;

        public ushort opcode { get; set; }
        public byte result { get; set; }
        public ushort attenuator_no { get; set; }
        public byte function { get; set; }
        public byte volume_data { get; set; }


        public byte[] ToByteArray()
        {
            byte[] data = new byte[message_size];

            accyUtils.AccyUtils.writeUInt16(data, 0, this.opcode);
            accyUtils.AccyUtils.writeByte(data, 2, this.result);
            accyUtils.AccyUtils.writeUInt16(data, 3, this.attenuator_no);
            accyUtils.AccyUtils.writeByte(data, 5, this.function);
            accyUtils.AccyUtils.writeByte(data, 6, this.volume_data);

            return data;
        }
    }
    /// <summary>
    /// Six bytes with no function field: opcode 0 to 1, attenuator number 2 to 3, volume data 4 and
    /// audio parameter 5.
    /// </summary>
    public class xcmp_msg_volume_ctrl_broadcast_msg_t
    {
        public const byte message_size = 6;

        public ushort opcode { get; set; }
        public ushort attenuator_no { get; set; }
        public byte volume_data { get; set; }
        public byte audio_parameter { get; set; }


        public byte[] ToByteArray()
        {
            byte[] data = new byte[message_size];

            accyUtils.AccyUtils.writeUInt16(data, 0, this.opcode);
            accyUtils.AccyUtils.writeUInt16(data, 2, this.attenuator_no);
            accyUtils.AccyUtils.writeByte(data, 4, this.volume_data);
            accyUtils.AccyUtils.writeByte(data, 5, this.audio_parameter);

            return data;
        }
    }
}
