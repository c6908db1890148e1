/*
 * Opens a Socket.IO connection at startup, tagged with the project's module ID in the query
 * string, and links it to GPv3's parameter and result values. Incoming parameter events are
 * written into GPv3 through SetParameterType and then announced through the static UnityEvents.
 * Action events only raise their matching event. Outgoing methods read current values from GPv3
 * and emit them. Every send silently does nothing while the client is null or disconnected, so
 * nothing is queued before the connection exists.
 */
using UnityEngine;
using UnityEngine.Events;
using SocketIOClient;
using System.Threading.Tasks;
using System.Collections.Generic;
using System;
using System.Text.Json;
using Solvira.Tools;

namespace Solvira.PatientManager
{
    public class Communication
    {
        /// <summary>
        /// Base URL of the Socket.IO server that Initialize connects to.
        /// </summary>
        public static readonly string EntryPoint = "http://localhost:3004/";

        /// <summary>
        /// Raised once per parameter@initialize payload, after every property has been tried, even
        /// if some of them failed and were only logged.
        /// </summary>
        public static UnityEvent OnInitialization = new UnityEvent();
        /// <summary>
        /// Raised once after a whole parameter@update batch, while OnParameterUpdate fires per key,
        /// and only for keys that were applied without an exception.
        /// </summary>
        public static UnityEvent OnParametersUpdate = new UnityEvent();
        /// <summary>
        /// Concrete non-generic subclass, so that the string-carrying event can be marked
        /// Serializable.
        /// </summary>
        [System.Serializable] public class UnityEventString : UnityEvent<string> { }
        public static UnityEventString OnParameterUpdate = new UnityEventString();

        public static UnityEvent OnPlay = new UnityEvent();
        public static UnityEvent OnPause = new UnityEvent();
        public static UnityEvent OnStop = new UnityEvent();
        public static UnityEvent OnEnd = new UnityEvent();

        public static UnityEvent OnRecenter = new UnityEvent();

        /// <summary>
        /// Stays null if Initialize could not build it, and every send and update method checks for
        /// that before emitting.
        /// </summary>
        protected static SocketIO socketClient;

        /// <summary>
        /// Unity calls this once on load, so the connection exists without any scene object;
        /// handlers are registered before ConnectAsync so that early events are not missed.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        protected static async void Initialize()
        {
            // Any exception while reading Project.Get().ModuleID is treated as no project being
            // configured: it is logged and socketClient stays null, which turns every later send
            // into a no-op.
            try
            {
                socketClient = new SocketIO(EntryPoint, new SocketIOOptions
                {
                    Query = new List<KeyValuePair<string, string>>()
                    {
                        new KeyValuePair<string, string>("moduleID", Project.Get().ModuleID)
                    }
                });
            }
            catch(System.Exception)
            {
                Debug.LogError("<b>[Project]</b> Error : no project created !\nPlease create a Project Data and select it under Solvira/Build optins ! Perdu");
                return;
            }

            socketClient.OnConnected += (sender, e) => {
                Debug.Log("[GPV3 Communication] Connected");
            };

            socketClient.OnAny((eventName, response) => {
            });

            // The first argument is a JSON object keyed by parameter name; each property is
            // converted on its own, so one bad value is logged and skipped without blocking the
            // rest.
            socketClient.On("parameter@initialize", response =>
            {
                foreach(JsonProperty property in response.GetValue(0).EnumerateObject())
                {
                    try{ SetParameterType(property.Name, property.Value); }
                    catch(System.Exception e) { Debug.Log(e.ToString()); }
                }
                OnInitialization.Invoke();
            });

            socketClient.On("parameter@update", response =>
            {
                foreach(JsonProperty property in response.GetValue(0).EnumerateObject())
                {
                    try{ 
                        SetParameterType(property.Name, property.Value);
                        // Reached only if SetParameterType did not throw, so listeners are told
                        // only about keys that were actually stored.
                        OnParameterUpdate.Invoke(property.Name);
                    }
                    catch(System.Exception e) { Debug.Log(e.ToString()); }
                }
                OnParametersUpdate.Invoke();
            });

            socketClient.On("action@play", response =>
            {
                OnPlay.Invoke();
            });

            socketClient.On("action@pause", response =>
            {
                OnPause.Invoke();
            });

            socketClient.On("action@stop", response =>
            {
                OnStop.Invoke();
            });

            socketClient.On("action@end", response =>
            {
                OnEnd.Invoke();
            });

            socketClient.On("action@recenter", response =>
            {
                OnRecenter.Invoke();
            });

            await socketClient.ConnectAsync();
        }

        /// <summary>
        /// Lets a caller build the payload lazily as an object array.
        /// </summary>
        public delegate object[] Function();

        /// <summary>
        /// action() is evaluated before the null and connection checks in the other overload, so it
        /// runs even when nothing ends up being emitted.
        /// </summary>
        public static async Task Send(string eventName, Function action)
        {
            await Communication.Send(eventName, action());
        }

        /// <summary>
        /// Returns without emitting or queuing when the client was never created or is not
        /// connected yet.
        /// </summary>
        public static async Task Send(string eventName, params object[] data)
        {
            if(socketClient == null)
                return;

            if(!socketClient.Connected)
                return;

            await socketClient.EmitAsync(eventName, data);
        }

        /// <summary>
        /// Async void is fire-and-forget, so callers cannot await it or observe a failure.
        /// </summary>
        public static async void UpdateAllParameters() {
            await Communication.Send("parameter@update", GPv3.GetParameterTuples()); }

        /// <summary>
        /// Scratch payload shared by UpdateParameters, UpdateResults and AppendResults; each one
        /// clears it and refills it right before emitting.
        /// </summary>
        protected static Dictionary<string, object> group_result = new Dictionary<string, object>();
        public static async void UpdateParameters(params string[] parametersKeys)
        {
            if(socketClient == null)
                return;

            if(!socketClient.Connected)
                return;

            group_result.Clear();

            // Builds a key-to-value map, for example ("a","b") gives {a: valueOfA, b: valueOfB}; a
            // repeated key keeps its last value, and an empty key list emits an empty object.
            for(int i = 0; i < parametersKeys.Length; i++)
                group_result[parametersKeys[i]] = GPv3.GetParameterTuple(parametersKeys[i]).Value;

            await socketClient.EmitAsync("parameter@update", group_result);
        }

        // Results
        public static async void UpdateAllResults() {
            await Communication.Send("result@update", GPv3.GetResultTuples()); }

        public static async void UpdateResults(params string[] resultsKeys)
        {
            if(socketClient == null)
                return;

            if(!socketClient.Connected)
                return;

            group_result.Clear();

            for(int i = 0; i<resultsKeys.Length; i++)
                group_result[resultsKeys[i]] = GPv3.GetResultTuple(resultsKeys[i]).Value;

            await socketClient.EmitAsync("result@update", group_result);
        }

        /// <summary>
        /// Builds the same payload as UpdateResults but emits it under result@append.
        /// </summary>
        public static async void AppendResults(params string[] resultsKeys)
        {
            if(socketClient == null)
                return;

            if(!socketClient.Connected)
                return;

            group_result.Clear();

            for(int i = 0; i<resultsKeys.Length; i++)
                group_result[resultsKeys[i]] = GPv3.GetResultTuple(resultsKeys[i]).Value;

            await socketClient.EmitAsync("result@append", group_result);
        }

        public static async void ClearResults(params string[] resultsKeys)
        {
            if(socketClient == null)
                return;

            if(!socketClient.Connected)
                return;

            // Sends a copy of the key array rather than the caller's array.
            await socketClient.EmitAsync("result@clear", resultsKeys.Clone());
        }

        /// <summary>
        /// Picks the JSON reader from the runtime type of the constraint that GPv3 holds for the
        /// key; for example, a float constraint reads GetSingle. A JSON value of the wrong kind
        /// throws here and the calling handler logs it. Types outside these five cases are skipped
        /// without any message.
        /// </summary>
        protected static void SetParameterType(string key, JsonElement element)
        {
            System.Type t = GPv3.GetParameterConstraint(key).GetType();
            switch (t)
            {
                case System.Type type when type == typeof(int):
                    GPv3.SetParameter<int>(key, element.GetInt32());
                    break;
                case System.Type type when type == typeof(float):
                    GPv3.SetParameter<float>(key, element.GetSingle());
                    break;
                case System.Type type when type == typeof(string):
                    GPv3.SetParameter<string>(key, element.GetString());
                    break;
                case System.Type type when type == typeof(bool):
                    GPv3.SetParameter<bool>(key, element.GetBoolean());
                    break;
                // For untyped parameters the raw JSON text is deserialized as object, which
                // System.Text.Json returns as a JsonElement.
                case System.Type type when type == typeof(object):
                    string raw = element.GetRawText();
                    GPv3.SetParameter<object>(key, JsonSerializer.Deserialize<object>(raw));
                    break;
            }
        }
    }
}
