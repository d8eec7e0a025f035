/*
 * Keeps a WebSocket connection open to an endpoint taken from config, registers the service by
 * center id, and passes incoming download instructions to a supplied handler. A 5-second timer
 * calls Connect repeatedly, and Connect reopens the socket only when it is neither open nor
 * connecting. Opening the socket sends a register message. A later "registered" reply sets
 * isRegistered, and SendParse needs that flag to send anything. Whenever the socket is found
 * closed, the flag is cleared, so parse messages wait for a fresh registration.
 */
using SharedLib.models;
using SuperSocket.ClientEngine;
using System;
using System.Diagnostics;
using System.Timers;
using WebSocket4Net;

namespace SharedLib
{
    public class WSClient
    {
        private WebSocket websocket;
        private string wsEndpoint;
        private string centerId;
        /// <summary>
        /// Counts Open calls since the last successful open. After 10 calls, Connect limits retries
        /// to one per minute.
        /// </summary>
        private int attemps;
        /// <summary>
        /// Set only by a "registered" reply and cleared by Connect when the socket is down, so
        /// SendParse drops messages until the server confirms again.
        /// </summary>
        private bool isRegistered;

        private DateTime lastConnectionTime;
        private EventLog eventLog;

        public event EventHandler<DownloadMessage> OnDownload; 

        private System.Timers.Timer wsTimer;

        public WSClient(string centerId, EventLog log, EventHandler<DownloadMessage> handler)
        {
            attemps = 0;
            eventLog = log;             
            OnDownload = handler;

            var config = Config.getConfig();
            // Any value other than the exact string "true" selects the "ws" endpoint.
            wsEndpoint = config["test-mode"] == "true" ? config["ws-test"] : config["ws"];

            this.centerId = centerId;         
            // The handlers are attached before the first Open so that the Opened event is never
            // missed and registration always follows a connect.
            websocket = new WebSocket(wsEndpoint);
            websocket.Opened += websocket_Opened;
            websocket.Error += websocket_Error;
            websocket.Closed += websocket_Closed;
            websocket.MessageReceived += websocket_MessageReceived;
            lastConnectionTime = DateTime.Now;

            initTimer();


            Connect();
        }

        private void initTimer()
        {            
            // The timer ticks every 5 seconds. Each tick is cheap, because Connect does nothing
            // while the socket is open or connecting.
            wsTimer = new System.Timers.Timer(5*1000);
            wsTimer.Elapsed += new ElapsedEventHandler(OnTimedEvent);
            wsTimer.AutoReset = true;
            wsTimer.Enabled = true;
        }

        private void OnTimedEvent(object sender, ElapsedEventArgs e)
        {
            try
            {
                // Connect logs its own failures; this catch keeps anything else from escaping the
                // timer's callback.
                Connect();
            }
            catch(Exception) { }
        }

        private void Connect()
        {
            try
            {
                if (websocket.State != WebSocketState.Open && websocket.State != WebSocketState.Connecting)
                {
                    isRegistered = false;
                    // The first 10 attempts go out on each tick, about 50 s in all. After that, a
                    // tick opens the socket only if more than a minute has passed since
                    // lastConnectionTime, and otherwise it logs an error. The 11th attempt then
                    // resets the time, so retries continue about once a minute.
                    if (attemps < 10 || retryConnection())
                    {
                        attemps++;
                        lastConnectionTime = DateTime.Now;
                        websocket.Open();
                    }
                    else                    
                    {
                        if (eventLog != null)
                        {
                            eventLog.WriteEntry("Unable to connect to Websocket, service will retry in 1 minute", EventLogEntryType.Error);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (eventLog != null)
                {
                    eventLog.WriteEntry("Unable to connect to Websocket, service will retry in 1 minute. " + e.Message, EventLogEntryType.Error);
                }
            }

        }

        private bool retryConnection()
        {
            // True once more than 60 s have passed since the last Open call; a call at time t
            // allows the next one only after t plus 60 s.
            return lastConnectionTime.AddMinutes(1) < DateTime.Now;
        }

        void websocket_MessageReceived(object sender, MessageReceivedEventArgs e)
        {
            if (e != null && e.Message != null)
            {
                // The raw JSON is read once here for its type and read again below as a
                // DownloadMessage.
                var type = Message.GetType(e.Message);
                if (eventLog != null)
                {
                    eventLog.WriteEntry("Receiving message:" + e.Message, EventLogEntryType.SuccessAudit);
                }
                // Types other than "registered" and "download" are only logged.
                switch (type)
                {
                    case "registered":
                        isRegistered = true;
                        break;
                    case "download":
                        if (OnDownload != null)
                        {
                            var msg = DownloadMessage.FromString(e.Message);
                            OnDownload(this, msg);
                        }
                        break;
                }
            }
        }

        void websocket_Closed(object sender, EventArgs e)
        {            
        }

        void websocket_Error(object sender, ErrorEventArgs e)
        {
        }

        void websocket_Opened(object sender, EventArgs e)
        {
            // Resetting the count gives the next disconnect 10 unthrottled attempts again.
            attemps = 0;
            // The register message carries a token built from centerId and this message's
            // timestamp. isRegistered stays false until the server replies "registered".
            RegisterMessage regMsg = new RegisterMessage(centerId);
            websocket.Send(regMsg.ToString());
            if (eventLog != null)
            {
                eventLog.WriteEntry("Sending message:" + regMsg.type + " " + regMsg.centerId, EventLogEntryType.Information);
            }
        }

        public void SendParse(string centerId, string fileName, string weekFolder, string storage)
        {
            try
            {
                // Nothing is queued: before registration the message is dropped and only an error
                // is logged.
                if (isRegistered)
                {
                    ParseMessage parseMsg = new ParseMessage(centerId, fileName, weekFolder, storage);
                    websocket.Send(parseMsg.ToString());
                    if (eventLog != null)
                    {
                        eventLog.WriteEntry("WebSocket is: " + websocket.State + ". Sending message: " + parseMsg.ToString(), EventLogEntryType.Information);
                    }
                }
                else
                {
                    if (eventLog != null)
                    {
                        eventLog.WriteEntry("Unable to send message to Websocket. Service not registered.", EventLogEntryType.Error);
                    }
                }
            }
            catch (Exception e)
            {
                if (eventLog != null)
                {
                    eventLog.WriteEntry("Unable to send message to Websocket. " + e.Message , EventLogEntryType.Error);
                }
            }
        }
    }
}
