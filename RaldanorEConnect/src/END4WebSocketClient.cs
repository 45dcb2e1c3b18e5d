using Newtonsoft.Json;
using Stateless;
using System;
using System.Security.Authentication;
using System.Threading.Tasks;
using System.Timers;
using WebSocket4Net;
using SuperSocket.ClientEngine;

namespace Raldanor.EConnect
{
    //Interfaces
    public interface IEND4WebSocketClient
    {
        string UserName { get; set; }
        string Password { get; set; }

        void Connect();
        void Disconnect();
        Task ActiveAllNotifyChangesAsync();
        Task ActiveProdStatusNotifyChangesAsync();


        event MachineStatusEventHandler ChangedMachineStatus;
        event ConnectionStatusEventHandler OnConnectionChanged;
        event ProductionStatusEventHandler ProductionStatusChanged;
    }

    /// <summary>
    /// WebSocket connection info that event should be send to connection changed
    /// </summary>
    public enum ConnectionInfo
    {
        /// <summary>
        /// Websocket is disconnected
        /// </summary>
        Disconnected,
        /// <summary>
        /// Websocket is Connected
        /// </summary>
        Connected,
        /// <summary>
        /// Websocket is connecting
        /// </summary>
        Connecting,
        /// <summary>
        /// Websocket is disconnected beacuse the User is not validated
        /// </summary>
        InvalidUser,
        /// <summary>
        /// Websocket is disconnected beacuse the session is not validated by server
        /// </summary>
        InvalidSession
    }

    public delegate void MachineStatusEventHandler(object sender, MachineStatusEventArgs a);
    public delegate void ConnectionStatusEventHandler(object sender, ConnectionStatusEventArgs a);
    public delegate void ProductionStatusEventHandler(object sender, ProductionStatusEventArgs a);

    /// <summary>
    /// Disconnected, then Connect leads to Connecting (REST login, socket open). On Opened it moves
    /// to Connected, which at once moves to Validating (AUTH sent). A matching AUTH reply leads to
    /// Idle. Every Disconnected trigger returns to Disconnected, and the timer reconnects from
    /// there.
    /// </summary>
    public class END4WebSocketClient : IEND4WebSocketClient
    {
        /// <summary>
        /// Define Bit for ProductionMessage from Server 1
        /// </summary>
        private const int PROD_BIT = 1 << 0;
        /// <summary>
        /// Define Bit for EmergencyMessage from Server 2
        /// </summary>
        private const int EMERG_BIT = 1 << 1;
        /// <summary>
        /// Define Bit for IdleMessage from Server 4
        /// </summary>
        private const int IDLE_BIT = 1 << 2;
        /// <summary>
        /// Define Bit for DeviceChangeMessage from Server 8
        /// </summary>
        private const int DEVCHANGE_BIT = 1 << 3;
        /// <summary>
        /// Define Bit for DevStatusMessage from Server 16
        /// </summary>
        private const int STAT_BIT = 1 << 4;
        /// <summary>
        /// Define Bit for StartMessage from Server 32
        /// </summary>
        private const int START_BIT = 1 << 5;
        /// <summary>
        /// Define Bit for DataBase change message from DataBase 64
        /// </summary>
        private const int DB_BIT = 1 << 6;
        /// <summary>
        /// Define Bit for ProductionStatus message from Server 128
        /// </summary>
        private const int PRODSTATUS_BIT = 1 << 7;
        /// <summary>
        /// Define Bit for DevStat message from Server 256
        /// </summary>
        private const int DEVSTAT_BIT = 1 << 8;
        /// <summary>
        /// Define Bit for Alarm message from Server 512
        /// </summary>
        private const int ALARM_BIT = 1 << 9;
        /// <summary>
        /// Define Bit for Config message from Server 1024
        /// </summary>
        private const int CONFIG_BIT = 1 << 10;
        /// <summary>
        /// Define Bit for Vpn message from Server 2048
        /// </summary>
        private const int VPN_BIT = 1 << 11;
        /// <summary>
        /// Define Bit for all messages from 
        /// </summary>
        private const int ALL_BITS = 0xFFFF;
        /// <summary>
        /// Define machine states that is possible in web socket client
        /// </summary>
        private enum State { Blocked, Disconnected, Connecting, Connected, Validating, Idle }

        /// <summary>
        /// Defines triggers possible for the machine state
        /// </summary>
        private enum Trigger { Connect, Connected, Disconnected, Authenticate, ProcessMessage, SendMessage }

        /// <summary>
        /// State machine for web socket client
        /// </summary>
        private StateMachine<State, Trigger> machine;

        /// <summary>
        /// Held while the state machine is read or fired, so the timer, the socket's events and the
        /// send tasks move it one at a time.
        /// </summary>
        private readonly object machineLock = new object();

        /// <summary>
        /// Set by Disconnect and cleared by Connect, so a timer tick already under way neither
        /// reconnects nor turns the timer back on.
        /// </summary>
        private bool disconnectRequested;

        /// <summary>
        /// Process message trigger configure for pass a MessageData parameters.
        /// </summary>
        private StateMachine<State, Trigger>.TriggerWithParameters<MessageData> processMessageTrigger;

        /// <summary>
        /// Timer for check if connection is active and if not try reconnect
        /// </summary>
        Timer checkConnectionTimer;

        /// <summary>
        /// WebSocket 
        /// </summary>
        private WebSocket clientWebSocket;

        /// <summary>
        /// AccessToken from the server
        /// </summary>
        private string AccessToken { get; set; }

        /// <summary>
        /// Event for machine status 
        /// </summary>
        public event MachineStatusEventHandler ChangedMachineStatus;


        /// <summary>
        /// Event for connection status 
        /// </summary>
        public event ConnectionStatusEventHandler OnConnectionChanged;

        /// <summary>
        /// Event for production status 
        /// </summary>
        public event ProductionStatusEventHandler ProductionStatusChanged;

        /// <summary>
        /// User name for web socket connection
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Password for web socket connection
        /// </summary>
        public string Password { get; set; }


        /// <summary>
        /// Writes a static field, so it changes the URL for every instance. It takes effect on the
        /// next connection attempt.
        /// </summary>
        public void SetBaseWebSocketUrl(string baseUrl)
        {
            ApiConstants.WebSocketURL = baseUrl;
        }



        /// <summary>
        /// Date time of the last ping that was received from server
        /// </summary>
        DateTime lastPingReceived = DateTime.MinValue;


        /// <summary>
        /// Constructor for create the state machine for the web socket
        /// </summary>
        public END4WebSocketClient()
        {
            //Setting the new state machine in the initial state configure as disconnected
            machine = new StateMachine<State, Trigger>(State.Disconnected);


            // Configure a triggerWithParameters in a state machine for handle the MessageReceived in the websocket with a MessageMachine.
            processMessageTrigger = machine.SetTriggerParameters<MessageData>(Trigger.ProcessMessage);


            // Late Connected, ProcessMessage or Disconnected triggers from a socket already torn
            // down are ignored here instead of throwing.
            machine.Configure(State.Disconnected)
                .OnEntry(() => Disconnected())
                .Permit(Trigger.Connect, State.Connecting)
                .Ignore(Trigger.Connected)
                .Ignore(Trigger.ProcessMessage)
                .Ignore(Trigger.Disconnected);


            // The async entry action is not awaited by Fire. The state stays Connecting until the
            // login or a socket event fires the next trigger.
            machine.Configure(State.Connecting)
                .OnEntry(async () => await OpenConnectionAsync())
                .Permit(Trigger.Disconnected, State.Disconnected)
                .Permit(Trigger.Connected, State.Connected);


            // Authentication starts right after the socket opens, with no wait.
            machine.Configure(State.Connected)
                .OnEntry(() => Connected())
                .Permit(Trigger.Disconnected, State.Disconnected)
                .Permit(Trigger.Authenticate, State.Validating);

            // The first message received here decides whether the session is accepted.
            machine.Configure(State.Validating)
               .OnEntry(async () => await SendValidationAsync())
               .Permit(Trigger.Disconnected, State.Disconnected)
               .PermitDynamic(processMessageTrigger, ProcessMessageValidating);

            machine.Configure(State.Idle)
                .PermitDynamic(processMessageTrigger, ProcessMessageIdle)
                .Permit(Trigger.Disconnected, State.Disconnected);

            machine.Configure(State.Blocked)
                .OnEntry(() => Disconnected());

        }

        /// <summary>
        /// Method called when the Timer event of connection check is fired for check if connection is valid and reset it if is not.
        /// </summary>
        /// <param name="sender">Sender of the event</param>
        /// <param name="e">The arguments for the event</param>
        private void CheckConnectionTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The timer is disabled while the handler runs so a slow Fire does not overlap the
            // next tick. The finally block turns it back on, even after the early returns, unless
            // Disconnect was called.
            try
            {
                checkConnectionTimer.Enabled = false;

                lock (machineLock)
                {
                    if (disconnectRequested)
                        return;
                    // Connecting is skipped so a second login does not start while one is in progress.
                    if (machine.State == State.Connecting || machine.State == State.Blocked)
                        return;
                    if (machine.State == State.Disconnected)
                    {
                        // With a 1000 ms interval, a dropped link is retried about once per second.
                        machine.Fire(Trigger.Connect);
                        return;
                    }
                    if (machine.State == State.Idle)
                    {
                        // No timeout check runs until the first ping after connecting.
                        if (lastPingReceived == DateTime.MinValue)
                            return;
                        if (DateTime.Now.Subtract(lastPingReceived).Seconds >= 20)
                        {
                            machine.Fire(Trigger.Disconnected);
                        }
                    }
                }

            }
            finally
            {
                checkConnectionTimer.Enabled = !disconnectRequested;

            }

        }

        /// <summary>
        /// Method called when websocket is connected firing the authentication trigger
        /// </summary>
        private void Connected()
        {
            machine.Fire(Trigger.Authenticate);
        }

        /// <summary>
        /// Notifies to the event that the connection status was changed
        /// </summary>
        /// <param name="info">The new connection status info</param>
        private void NotifyConnectionChanged(ConnectionInfo info)
        {
            OnConnectionChanged?.Invoke(this, new ConnectionStatusEventArgs
            {
                Info = info
            });
        }

        /// <summary>
        /// Method called when the client is waiting for receive authentication response from the server processing the message data.
        /// </summary>
        /// <param name="data">The message data with tyepe and string with json message.</param>
        private State ProcessMessageValidating(MessageData data)
        {
            // Any other type, including ERR, ends the session as InvalidSession.
            if (data.Type == DataType.AUTH)
            {
                NotifyConnectionChanged(ConnectionInfo.Connected);
                return State.Idle;
            }
            else
            {
                NotifyConnectionChanged(ConnectionInfo.InvalidSession);
                return State.Disconnected;
            }
        }

        /// <summary>
        /// Method called when the client is in idle state and process the message received by server processing it and call the correct method to handle message.
        /// </summary>
        /// <param name="data">The message data with tyepe and string with json message.</param>
        private State ProcessMessageIdle(MessageData data)
        {

            switch (data.Type)
            {
                // The ping time feeds the timeout check in CheckConnectionTimer_Elapsed.
                case DataType.PING:
                    // keep alive the connection.
                    lastPingReceived = DateTime.Now;
                    // PONG is sent on another task so this handler returns Idle without waiting on
                    // the socket. A send failure fires Disconnected from that task.
                    Task.Factory.StartNew(async () => { await SendDataToServer("PONG"); });
                    break;

                case DataType.STAT:
                    JsonSerializerSettings jsonSettings = new JsonSerializerSettings();
                    jsonSettings.DateFormatString = "yyyyMMddTHHmmss.FFFFFFFK";
                    var deviceStatus = JsonConvert.DeserializeObject<STATData>(data.Msg, jsonSettings);
                    // The int is cast to the byte-based enum, so only the low byte counts. For
                    // example, 258 becomes 2 (PROD), and 5–255 give unnamed values.
                    var statusArgs = new MachineStatusEventArgs
                    {
                        DeviceId = deviceStatus.Code,
                        DeviceName = deviceStatus.Name,
                        DeviceStatus = (DeviceStatusType)deviceStatus.StatusPiece
                    };
                    // An inactive device is always reported as OFFLINE, whatever StatusPiece says.
                    if (deviceStatus.Active == 0)
                    {
                        statusArgs.DeviceStatus = DeviceStatusType.OFFLINE;
                    }
                    ChangedMachineStatus?.Invoke(this, statusArgs);
                    break;
                // Unlike STAT, the Active flag is not applied here.
                case DataType.DEVCHANGE:
                    JsonSerializerSettings jsonSettingsDevChange = new JsonSerializerSettings();
                    jsonSettingsDevChange.DateFormatString = "yyyyMMddTHHmmss.FFFFFFFK";
                    var deviceStatusDevChange = JsonConvert.DeserializeObject<STATData>(data.Msg, jsonSettingsDevChange);
                    ChangedMachineStatus?.Invoke(this, new MachineStatusEventArgs
                    {
                        DeviceId = deviceStatusDevChange.Code,
                        DeviceName = deviceStatusDevChange.Name,
                        DeviceStatus = (DeviceStatusType)deviceStatusDevChange.StatusPiece
                    });
                    break;
                case DataType.PRODSTATUS:
                    JsonSerializerSettings jsonSettingsProdStatus = new JsonSerializerSettings();
                    jsonSettingsProdStatus.DateFormatString = "yyyyMMddTHHmmss.FFFFFFFK";
                    var prodStatus = JsonConvert.DeserializeObject<PRODStatusData>(data.Msg, jsonSettingsProdStatus);
                    ProductionStatusChanged?.Invoke(this, new ProductionStatusEventArgs
                    {
                        ProductionData = prodStatus                        
                    });
                    break;
                // AUTH, ERR and the other types are dropped, and the state stays Idle.
                default:
                    break;
            }
            //Staying in the same state
            return State.Idle;
        }

        /// <summary>
        /// Method for indicating to the web socket server that is wanted a action for the server when a production status information changes.
        /// </summary>
        /// <returns></returns>
        public async Task ActiveProdStatusNotifyChangesAsync()
        {
            // Sends "NOTIFYCHANGES 1;128;".
            await SendDataToServer("NOTIFYCHANGES 1;" + PRODSTATUS_BIT + ";");
        }

        /// <summary>
        /// Method for indicating to the web socket server that is wanted a action for the server when any status information changes.
        /// </summary>
        /// <returns></returns>
        public async Task ActiveAllNotifyChangesAsync()
        {
            // 256 | 8 | 128 = 392, so this sends "NOTIFYCHANGES 1;392;".
            var notifyBit = DEVSTAT_BIT | DEVCHANGE_BIT | PRODSTATUS_BIT;
            await SendDataToServer("NOTIFYCHANGES 1;" + notifyBit + ";");
        }
        /// <summary>
        /// Sends authentication json to the web socket server
        /// </summary>
        private async Task SendValidationAsync()
        {
            // AccessToken comes from the REST login done at the start of this connection attempt.
            await SendDataToServer("AUTH " + AccessToken + ";R;J;W;es;");
        }

        /// <summary>
        /// Method for send data to the web socket server.
        /// </summary>
        /// <param name="command">String with the data to be send to the web socket server</param>
        private async Task SendDataToServer(string command)
        {
            // With no socket the command is dropped silently.
            if (clientWebSocket == null)
                return;
            // A socket that is not open ends the session so the timer can reconnect.
            if (clientWebSocket.State != WebSocketState.Open)
            {
                Fire(Trigger.Disconnected);
                return;
            }
            try
            {
                clientWebSocket.Send(command);
            }
            catch (Exception)
            {
                Fire(Trigger.Disconnected);
            }
        }

        /// <summary>
        /// Method that is fired when communication is disconected setting all value to default.
        /// </summary>
        private void Disconnected()
        {
            // Releases the socket, reports Disconnected and resets the ping time. The catch keeps
            // errors from Close, Dispose or Fire from reaching the caller.
            try
            {
                if (clientWebSocket != null)
                {
                    clientWebSocket.Close();
                    clientWebSocket.Dispose();
                    clientWebSocket = null;
                }
                NotifyConnectionChanged(ConnectionInfo.Disconnected);
                lastPingReceived = DateTime.MinValue;
                // In the Disconnected state this trigger is ignored, so the state does not change.
                machine.Fire(Trigger.Disconnected);
            }
            catch (Exception)
            {

            }

        }

        /// <summary>
        /// Method that open connection with the web socket 
        /// </summary>
        private async Task OpenConnectionAsync()
        {
            NotifyConnectionChanged(ConnectionInfo.Connecting);

            // A fresh REST login runs on every connection attempt, so a changed UserName or
            // Password applies on the next retry. A failed login reports InvalidUser and returns
            // to Disconnected.
            if (await AuthenticateWebsocketAsync() == false)
            {
                NotifyConnectionChanged(ConnectionInfo.InvalidUser);
                Fire(Trigger.Disconnected);
                return;
            }
            // An already open socket is kept, and no new one is created; the state moves on as
            // when a socket opens.
            if (clientWebSocket != null && clientWebSocket.State == WebSocketState.Open)
            {
                Fire(Trigger.Connected);
                return;
            }
            // The URL is read here each time, so SetBaseWebSocketUrl only affects later
            // connections.
            clientWebSocket = new WebSocket(ApiConstants.WebSocketURL);
            // Any certificate problem rejects the connection, and only TLS 1.2 is offered.
            clientWebSocket.Security.AllowUnstrustedCertificate = false;
            clientWebSocket.Security.AllowNameMismatchCertificate = false;
            clientWebSocket.Security.AllowCertificateChainErrors = false;
            clientWebSocket.Security.EnabledSslProtocols = SslProtocols.Tls12;
            // Handlers are attached before Open so the Opened event cannot be missed.
            clientWebSocket.Opened += ClientWebSocket_Opened;
            clientWebSocket.Closed += ClientWebSocket_Closed;
            clientWebSocket.Error += ClientWebSocket_Error;
            clientWebSocket.MessageReceived += ClientWebSocket_MessageReceived;
            // Open returns before the handshake ends. Opened, Closed or Error then moves the state
            // machine on.
            clientWebSocket.Open();
        }

        /// <summary>
        /// Event for receive the Messages from the server
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ClientWebSocket_MessageReceived(object sender, MessageReceivedEventArgs e)
        {
            // Repass the messageReceived to the machine state where fired the trigger for process the message in the machine state added in the configure.
            string message = e.Message;
            try
            {
                JsonSerializerSettings jsonSettings = new JsonSerializerSettings();
                jsonSettings.DateFormatString = "yyyyMMddTHHmmss.FFFFFFFK";
                // A message without a Type field deserializes to 0, which is AUTH.
                var data = JsonConvert.DeserializeObject<BaseData>(message, jsonSettings);
                // JSON errors, exceptions from event handlers and triggers not permitted in the
                // current state all land in the empty catch, so the message is dropped.
                lock (machineLock)
                {
                    machine.Fire(processMessageTrigger, new MessageData { Type = data.Type, Msg = message });
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Processes error web socket client received and fires the disconnected trigger.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="ErrorEventArgs"/> instance containing the event data.</param>
        private void ClientWebSocket_Error(object sender, SuperSocket.ClientEngine.ErrorEventArgs e)
        {
            // Error and Closed can both arrive for one failure. The second Disconnected is ignored
            // once the state is Disconnected.
            Fire(Trigger.Disconnected);
        }

        /// <summary>
        /// Processes event when the web socket is closed and fires the disconnected trigger.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void ClientWebSocket_Closed(object sender, EventArgs e)
        {
            Fire(Trigger.Disconnected);
        }

        /// <summary>
        /// Processes event when the web socket is open and fires the connected trigger.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void ClientWebSocket_Opened(object sender, EventArgs e)
        {
            Fire(Trigger.Connected);
        }

        /// <summary>
        /// Fires a trigger under the lock of the state machine.
        /// </summary>
        /// <param name="trigger">The trigger to fire</param>
        private void Fire(Trigger trigger)
        {
            lock (machineLock)
            {
                machine.Fire(trigger);
            }
        }

        /// <summary>
        /// Method that run the websocket. First create the timer for check the connection and then fire the connect trigger.
        /// </summary>
        public void Connect()
        {
            // Connect is only permitted from Disconnected. A second call throws from the state
            // machine before another timer is made.
            lock (machineLock)
            {
                disconnectRequested = false;
                machine.Fire(Trigger.Connect);
            }
            checkConnectionTimer = new Timer(1000);
            checkConnectionTimer.Elapsed += CheckConnectionTimer_Elapsed;
            checkConnectionTimer.Enabled = true;
        }

        /// <summary>
        /// Method for forces the desconnection of the websocket.
        /// </summary>
        public void Disconnect()
        {
            // The timer is stopped first so it does not fire Connect again, and a tick already
            // under way sees disconnectRequested. Connect must have been called before, or the
            // timer is null.
            lock (machineLock)
            {
                disconnectRequested = true;
                checkConnectionTimer.Enabled = false;
                machine.Fire(Trigger.Disconnected);
            }
        }


        private async Task<bool> AuthenticateWebsocketAsync()
        {
            // A new ApiClient, and so a new HttpClient, is created for every attempt.
            IApiClient apiClient = new ApiClient();
            Response<ResponseLogin> loginResponse = await apiClient.LoginAsync(UserName, Password);
            if (loginResponse?.Success == true)
            {
                AccessToken = loginResponse.Data.AccessToken;
                return true;
            }
            return false;
        }
    }
}
