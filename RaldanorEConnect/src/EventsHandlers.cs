using System;

namespace Raldanor.EConnect
{
    /// <summary>
    /// The numbers 0–4 are used directly: StatusPiece from the server is cast to this type, so the
    /// order must not change.
    /// </summary>
    public enum DeviceStatusType : byte
    {
        OFFLINE,
        START,
        PROD,
        IDLE,
        EMERG
    }
    public class MachineStatusEventArgs : EventArgs
    {
        public string DeviceId { get; set; }
        public string DeviceName { get; set; }
        public DeviceStatusType DeviceStatus { get; set; }
    }
    public class ConnectionStatusEventArgs : EventArgs
    {
        public ConnectionInfo Info { get; set; }
    }

    /// <summary>
    /// Json.NET fills the private setters because each property carries JsonProperty. Dates stay
    /// strings, so DateFormatString settings do not apply to them.
    /// </summary>
    public class PRODStatusData
    {
        [Newtonsoft.Json.JsonProperty("machineId")]
        public string MachineId { get; private set; }

        [Newtonsoft.Json.JsonProperty("deviceId")]
        public string DeviceId { get; private set; }

        [Newtonsoft.Json.JsonProperty("serialNumber")]
        public string SerialNumber { get; private set; }

        [Newtonsoft.Json.JsonProperty("referenceId")]
        public string ReferenceId { get; private set; }

        [Newtonsoft.Json.JsonProperty("referenceCode")]
        public string ReferenceCode { get; private set; }

        [Newtonsoft.Json.JsonProperty("referenceDescription")]
        public string ReferenceDescription { get; private set; }

        [Newtonsoft.Json.JsonProperty("startDate")]
        public string StartDate { get; private set; }

        [Newtonsoft.Json.JsonProperty("endDate")]
        public string EndDate { get; private set; }

        [Newtonsoft.Json.JsonProperty("info")]
        public string Info { get; private set; }

        [Newtonsoft.Json.JsonProperty("of")]
        public string Of { get; private set; }

        [Newtonsoft.Json.JsonProperty("phaseId")]
        public string PhaseId { get; private set; }

        [Newtonsoft.Json.JsonProperty("phaseCode")]
        public string PhaseCode { get; private set; }

        [Newtonsoft.Json.JsonProperty("phaseDescription")]
        public string PhaseDescription { get; private set; }

        [Newtonsoft.Json.JsonProperty("isProduction")]
        public int IsProduction { get; private set; }

        [Newtonsoft.Json.JsonProperty("isStart")]
        public int IsStart { get; private set; }
    }

    public class ProductionStatusEventArgs : EventArgs
    {
        public PRODStatusData ProductionData { get; set; }
    }

    /// <summary>
    /// DataType that comes from Web Socket server
    /// </summary>
    [Flags]
    internal enum DataType
    {
        /// <summary>
        /// Autholentication message REC from server
        /// </summary>
        AUTH = 0,
        /// <summary>
        /// Ping message FROM server
        /// </summary>
        PING = 1,
        /// <summary>
        /// Device Status is generated
        /// </summary>
        STAT = 2,
        /// <summary>
        /// Device Status is generated
        /// </summary>
        DEVCHANGE = 3,
        /// <summary>
        /// Type arrives in JSON as either a number or a member name. Renumbering or renaming
        /// members changes which messages match.
        /// </summary>
        NOTIFYCHANGES = 4,
        PROD = 5,
        START = 6,
        IDLE = 7,
        EMERG = 8,
        /// <summary>
        /// Message ERROR message
        /// </summary>
        ERR = 9,
        /// <summary>
        /// Production data of the specific machine
        /// </summary>
        PRODSTATUS = 10
    }

    /// <summary>
    /// Base data to parse the data received as json
    /// </summary>
    internal class BaseData
    {
        /// <summary>
        /// Json with type of message 
        /// </summary>
        public DataType Type { get; set; }

    }

    /// <summary>
    /// Message data to fire during MessageReceived check processed the information for the correct state of the machine
    /// </summary>
    internal class MessageData
    {
        /// <summary>
        /// DataType received in the socket
        /// </summary>
        public DataType Type { get; set; }

        /// <summary>
        /// Message received in the socket
        /// </summary>
        public string Msg { get; set; }

    }

    /// <summary>
    /// Model for deserialize the STAT message received from the web socket
    /// </summary>
    internal class STATData
    {
        /// <summary>
        /// DataType received in the socket
        /// </summary>
        public DataType Type { get; set; }

        #region JSON FIELDS
        /// <summary>
        /// DeviceCode of device that send the status message
        /// </summary>
        [Newtonsoft.Json.JsonProperty("code")]
        public string Code { get; private set; }

        /// <summary>
        /// Name of the device that send the status message
        /// </summary>
        [Newtonsoft.Json.JsonProperty("name")]
        public string Name { get; private set; }

        /// <summary>
        /// If device is active 0 inActive 1 for active
        /// </summary>
        [Newtonsoft.Json.JsonProperty("active")]
        public ushort Active { get; private set; }

        /// <summary>
        /// Actual latitude of device
        /// </summary>
        [Newtonsoft.Json.JsonProperty("latitude")]
        public double Latitude { get; private set; }

        /// <summary>
        /// Actual longitude of device
        /// </summary>
        [Newtonsoft.Json.JsonProperty("longitude")]
        public double Longitude { get; private set; }

        /// <summary>
        /// Actual status of the device
        /// </summary>
        [Newtonsoft.Json.JsonProperty("statusPiece")]
        public int StatusPiece { get; private set; }
        #endregion JSON FIELDS

    }
}
