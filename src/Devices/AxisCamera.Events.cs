using Newtonsoft.Json.Linq;
using System;

namespace SOLNOTEC.Devices
    {
    public partial class AxisCamera
        {
        /// <summary>
        /// The event topic filters the camera is subscribed to; socketMessage handles what they bring.
        /// </summary>
        public const string topicMotion = "tns1:Device/tnsaxis:IO/VirtualInput";
        public const string topicAudio = "tns1:AudioSource/tnsaxis:Mute";
        public const string topicTampering = "tns1:VideoSource/tnsaxis:Tampering";
        public const string topicStorage = "tns1:Device/tnsaxis:Storage/Recording";
        public const string topicRecordings = "tnsaxis:ActionRules/action-rule/active";
        /// <summary>
        /// True while the current event link has opened and subscribed.
        /// </summary>
        public bool isValidated
            {
            get
                {
                lock(sync)
                    {
                    return subscribed && socket != null;
                    }
                }
            }
        public bool matchesEndpoint(string address, int portNumber)
            {
            return Address == address && Port == portNumber;
            }
        /// <summary>
        /// The same camera: the same serial number, once known.
        /// </summary>
        public bool isSamePlatform(AxisCamera other)
            {
            return !string.IsNullOrEmpty(ID) && ID == other?.ID;
            }
        /// <summary>
        /// The session token the event-instances answer carries; empty when there is none.
        /// </summary>
        string readToken(string source)
            {
            try
                {
                return JToken.Parse(source ?? string.Empty).SelectToken("$..sessionToken")?.ToString() ?? string.Empty;
                }
            catch(Exception ex)
                {
                onConsole?.Invoke("Connect: " + Name + " no token: " + ex.Message);
                return string.Empty;
                }
            }
        }
    }
