/*
 * Controls the sync service's lifetime. Start loads config.xml, overrides service base addresses
 * when the config sets them, and builds the helper and trigger before starting the trigger. When a
 * websocket user name is configured, it also connects the e-connect websocket and maps data-source
 * ids to their sources. Stop stops the trigger and, if a user name was set, disconnects the
 * websocket and detaches its handlers. Each production-status event can run a C# script file,
 * which gets that map and the event's data. All messages go through one log4net-backed delegate.
 */
namespace econnect.sync
{
    using CSScriptLib;
    using Raldanor.EConnect;
    using System;
    using System.Collections.Generic;

    public class SyncManager
    {
        /// <summary>
        /// Shared by the config, the helper and the websocket handlers.
        /// </summary>
        private ISyncDelegate _delegate = new SyncDelegateLog4net();
        /// <summary>
        /// Non-null only while a trigger has started successfully; it is how Start and Stop tell
        /// whether the manager is running.
        /// </summary>
        private ISyncTrigger _trigger = null;

        /// <summary>
        /// E-Connect global websocket client
        /// </summary>
        private IEND4WebSocketClient _websocketclient = new END4WebSocketClient();

        /// <summary>
        /// Data-source id to its Source string, handed to the production-status script.
        /// </summary>
        private Dictionary<int, string> _scriptConfigData = new Dictionary<int, string>();

        public SyncConfig Config { get; private set; }
        public SyncHelper Helper { get; private set; }

        public bool Start()
        {
            // A second Start while running returns true without reloading the configuration.
            if (_trigger != null)
            {
                return true;
            }

            // A relative path, so it is resolved against the process's current directory.
            Config = new SyncConfig(@"config.xml", _delegate);
            if (!Config.Load())
            {
                return false;
            }

            // The service's addresses, when the config sets them; unset keeps the built-in ones.
            if (!String.IsNullOrWhiteSpace(Config.Data.Auth.ApiUrl))
            {
                ApiConstants.BaseUrl = Config.Data.Auth.ApiUrl;
            }
            if (!String.IsNullOrWhiteSpace(Config.Data.Auth.AuthUrl))
            {
                OAuthConstants.BaseUrl = Config.Data.Auth.AuthUrl;
            }
            if (!String.IsNullOrWhiteSpace(Config.Data.WebSocket?.ApiUrl))
            {
                // The full name makes this assignment target the Raldanor.EConnect class.
                Raldanor.EConnect.ApiConstants.BaseUrl = Config.Data.WebSocket.ApiUrl;
            }
            if (!String.IsNullOrWhiteSpace(Config.Data.WebSocket?.Url))
            {
                ((END4WebSocketClient)_websocketclient).SetBaseWebSocketUrl(Config.Data.WebSocket.Url);
            }

            // Created only after the addresses are set, so everything it builds sees the
            // configured ones.
            Helper = new SyncHelper(Config, _delegate);

            // Returns null for a trigger type it cannot build.
            var trigger = SyncTriggerHelper.Create(Config.Data.Trigger.Type, Helper);
            if (trigger == null)
            {
                _delegate.OnError("Invalid Trigger");
                return false;
            }

            if (!trigger.Start())
            {
                // With trigger type Once a false start is expected, so no error is logged.
                if (Config.Data.Trigger.Type != SyncConfigTriggerType.Once)
                {
                    _delegate.OnError("Couldn't start the Trigger, check the configuration");
                }
                return false;
            }
            // Assigned only after a successful start, so a failed Start leaves the manager stopped
            // and can be retried.
            _trigger = trigger;

            //init websocket if UserName not empty
            if (Config.Data.WebSocket != null && !String.IsNullOrWhiteSpace(Config.Data.WebSocket.UserName))
            {
                _websocketclient.UserName = Config.Data.WebSocket.UserName;
                _websocketclient.Password = Config.Data.WebSocket.Password;
                _websocketclient.OnConnectionChanged += _websocketclient_OnConnectionChanged;
                _websocketclient.ChangedMachineStatus += _websocketclient_ChangedMachineStatus;
                _websocketclient.ProductionStatusChanged += _websocketclient_ProductionStatusChanged;
                // The handlers are attached before Connect, so the first connection change is not
                // missed.
                _websocketclient.Connect();
                //populate script config, anew on each start
                _scriptConfigData.Clear();
                foreach (var ds in Config.Data.DataSources)
                {
                    // Load has refused duplicate data-source ids.
                    _scriptConfigData.Add(ds.Id, ds.Source);
                }
            }
            return true;
        }
        /// <summary>
        /// The trigger is cleared, so a later Start builds a new one from a freshly loaded
        /// configuration.
        /// </summary>
        public void Stop()
        {
            if (_trigger != null)
            {
                _trigger.Stop();
                _trigger = null;
            }
            // The websocket was connected by Start when a user name was set. Its handlers are
            // detached, so that the next Start attaches them once.
            if (!String.IsNullOrWhiteSpace(_websocketclient.UserName))
            {
                _websocketclient.Disconnect();
                _websocketclient.OnConnectionChanged -= _websocketclient_OnConnectionChanged;
                _websocketclient.ChangedMachineStatus -= _websocketclient_ChangedMachineStatus;
                _websocketclient.ProductionStatusChanged -= _websocketclient_ProductionStatusChanged;
            }
        }

        /// <summary>
        /// On Connected it calls ActiveAllNotifyChangesAsync without awaiting it; every other state
        /// is only logged.
        /// </summary>
        private void _websocketclient_OnConnectionChanged(object sender, ConnectionStatusEventArgs e)
        {
            if (e.Info == ConnectionInfo.Connected)
            {
                _delegate.OnInfo("e-connect websocket connected");
                _websocketclient.ActiveAllNotifyChangesAsync();
            }
            else if (e.Info == ConnectionInfo.InvalidUser)
            {
                _delegate.OnInfo("e-connect websocket InvalidUser");
            }
            else if (e.Info == ConnectionInfo.InvalidSession)
            {
                _delegate.OnInfo("e-connect websocket InvalidSession");
            }
            else if (e.Info == ConnectionInfo.Connecting)
            {
                _delegate.OnInfo("e-connect websocket connecting...");
            }
            else
            {
                _delegate.OnInfo("e-connect websocket disconnected");
            }
        }

        /// <summary>
        /// Machine status changes are only written to the debug log.
        /// </summary>
        private void _websocketclient_ChangedMachineStatus(object sender, MachineStatusEventArgs e)
        {
            _delegate.OnDebug($"e-connect websocket device {e.DeviceId} - {e.DeviceName} - {e.DeviceStatus}");
        }

        /// <summary>
        /// The script path is read from Config on each event, and the file is loaded again every
        /// time, so edits take effect on the next event. Execute gets the data-source map and the
        /// event's production data.
        /// </summary>
        private void _websocketclient_ProductionStatusChanged(object sender, ProductionStatusEventArgs e)
        {
            _delegate.OnDebug($"e-connect websocket PROD {e.ProductionData.DeviceId} - {e.ProductionData.IsStart} - {e.ProductionData.MachineId}");
            if (Config.Data.WebSocket != null && !String.IsNullOrWhiteSpace(Config.Data.WebSocket.ProductionStatusChangedScriptPath))
            {
                try
                {
                    // Sets the CSScriptLib engine process-wide on every call.
                    CSScriptLib.CSScript.EvaluatorConfig.Engine = CSScriptLib.EvaluatorEngine.Mono;
                    dynamic script = CSScriptLib.CSScript.Evaluator
                    .ReferenceAssembly(System.Reflection.Assembly.GetExecutingAssembly())
                    .ReferenceAssembly(System.Reflection.Assembly.GetExecutingAssembly().Location)
                    .ReferenceAssemblyByNamespace("System.Data.SqlClient")
                    .ReferenceDomainAssemblies().LoadFile(Config.Data.WebSocket.ProductionStatusChangedScriptPath);
                    int result = script.Execute(_scriptConfigData,e.ProductionData);
                }
                catch (Exception ex)
                {
                    // Load and run failures are logged and swallowed, so the websocket handler
                    // keeps running.
                    _delegate.OnException(ex, "WebSocket ProductionStatusChanged Script");
                }
            }
        }
    }
}
