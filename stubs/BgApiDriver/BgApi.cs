// Stand-in for the BgApiDriver library and the BLED112 dongle behind it, which cannot be had here.
// There is no radio: while open, commands answer result 0, and the local attribute values that are
// written are kept so that reads return them. The ble_evt_* handlers are raised by whoever plays
// the dongle's peer.
using System;
using System.Collections.Generic;
using System.Linq;

namespace BgApiDriver
{
    public enum GapDiscoverableMode
    {
        gap_non_discoverable = 0,
        gap_user_data = 4
    }

    public enum GapConnectableMode
    {
        gap_non_connectable = 0,
        gap_undirected_connectable = 2
    }

    public class BgApiEventResponse
    {
        /// <summary>
        /// 0 when the command succeeded.
        /// </summary>
        public ushort result;
    }

    public class BgApi
    {
        /// <summary>
        /// Result of a command sent while the port is closed.
        /// </summary>
        private const ushort NotOpen = 1;

        public class ble_msg_attributes_write_rsp_t : BgApiEventResponse
        {
        }

        public class ble_msg_attributes_read_rsp_t : BgApiEventResponse
        {
            public byte[] value = new byte[0];
        }

        public class ble_msg_attributes_value_evt_t
        {
            public byte connection;
            public int handle;
            public int offset;
            public byte[] value = new byte[0];
        }

        public class ble_msg_connection_status_evt_t
        {
            public byte connection;
            public byte flags;
        }

        public class ble_msg_connection_disconnected_evt_t
        {
            public byte connection;
            public ushort reason;
        }

        public class ble_msg_system_protocol_error_evt_t
        {
            public ushort reason;
        }

        private readonly Dictionary<int, byte[]> attributes = new Dictionary<int, byte[]>();

        public bool IsOpen { get; private set; }

        /// <summary>
        /// This stub ignores the port name and opens nothing, unlike the real driver, which talks
        /// to the dongle over that serial port.
        /// </summary>
        public BgApi(string port)
        {
        }

        public void Open()
        {
            IsOpen = true;
        }

        public void Close()
        {
            IsOpen = false;
        }

        private T Answer<T>(T response) where T : BgApiEventResponse
        {
            response.result = IsOpen ? (ushort)0 : NotOpen;
            return response;
        }

        public BgApiEventResponse ble_cmd_gap_set_adv_parameters(ushort adv_interval_min, ushort adv_interval_max, byte adv_channels)
        {
            return Answer(new BgApiEventResponse());
        }

        public BgApiEventResponse ble_cmd_gap_set_adv_data(byte set_scanrsp, byte[] adv_data)
        {
            return Answer(new BgApiEventResponse());
        }

        public BgApiEventResponse ble_cmd_gap_set_mode(byte discover, byte connect)
        {
            return Answer(new BgApiEventResponse());
        }

        public BgApiEventResponse ble_cmd_system_reset(byte boot_in_dfu)
        {
            return Answer(new BgApiEventResponse());
        }

        public BgApiEventResponse ble_cmd_connection_disconnect(int connection)
        {
            return Answer(new BgApiEventResponse());
        }

        /// <summary>
        /// Writes the value at the offset: what stood before the offset stays, the rest is replaced.
        /// </summary>
        public ble_msg_attributes_write_rsp_t ble_cmd_attributes_write(int handle, int offset, byte[] value)
        {
            var response = Answer(new ble_msg_attributes_write_rsp_t());
            if (response.result == 0)
            {
                lock (attributes)
                {
                    attributes.TryGetValue(handle, out var old);
                    attributes[handle] = (old ?? new byte[0]).Take(offset).Concat(value).ToArray();
                }
            }
            return response;
        }

        public ble_msg_attributes_read_rsp_t ble_cmd_attributes_read(int handle, int offset)
        {
            var response = Answer(new ble_msg_attributes_read_rsp_t());
            if (response.result == 0)
            {
                lock (attributes)
                {
                    attributes.TryGetValue(handle, out var value);
                    response.value = (value ?? new byte[0]).Skip(offset).ToArray();
                }
            }
            return response;
        }

        protected virtual void ble_evt_attributes_value(ble_msg_attributes_value_evt_t arg)
        {
        }

        protected virtual void ble_evt_connection_status(ble_msg_connection_status_evt_t arg)
        {
        }

        protected virtual void ble_evt_connection_disconnected(ble_msg_connection_disconnected_evt_t arg)
        {
        }

        protected virtual void ble_evt_system_protocol_error(ble_msg_system_protocol_error_evt_t arg)
        {
        }
    }
}
