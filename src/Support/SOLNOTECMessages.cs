/*
 * Collects fixed log and error texts. The ones with {0}-style slots are filled by string.Format,
 * and the rest are prefixes or suffixes joined to an address or a list of cameras.
 */
namespace SOLNOTEC.Support
{
    /// <summary>
    /// Log and error texts.
    /// </summary>
    public static class SOLNOTECMessages
    {
        public const string cCodeFeedbackDelimitor = ", ";
        /// <summary>
        /// Takes the address, then the port: for example, "cam" and 443 give cam:443.
        /// </summary>
        public const string cHttpAddressPort = "{0}:{1}";
        public const string cAxisNotValidated = " (not validated)";
        public const string cCameraNew = "SOLNOTECAxis.create({0}:{1})";
        public const string cAxisInputOn = "input {0} on";
        public const string cAxisInputOff = "input {0} off";
        /// <summary>
        /// Ends in a space so the address can be appended directly; cAxisUnreachable does the same.
        /// </summary>
        public const string cAxisBadAddress = "SOLNOTECAxis: malformed camera address ";
        public const string cAxisUnreachable = "Unable to reach the Axis camera(s) at ";
        /// <summary>
        /// Pairs with cAxisWrongLogin around the addresses, and each carries the space that
        /// separates it from them.
        /// </summary>
        public const string cAxisInvalidLogin = "The Axis camera(s) ";
        public const string cAxisWrongLogin = " refused the username/password";
        public const string cAxisNoneFound = "No Axis camera found";
        public const string cAxisEvaluateCameraAddressPort = "SOLNOTECAxis.evaluate(name \"{0}\", {1}:{2})";
        /// <summary>
        /// {2} follows "not kept" with no space, so its text must bring its own, as
        /// cAxisNotValidated does with its leading space.
        /// </summary>
        public const string cAxisNotMatchedDisposing = "SOLNOTECAxis.evaluate: {0}:{1} not kept{2}, disposing";
        public const string cAxisRefresh = "SOLNOTECAxis.Refresh()";
        public const string cAxisPoll = "SOLNOTECAxis.poll()";
        public const string cAxisPublish = "SOLNOTECAxis.publish({0})";
        public const string cAxisPublished = "SOLNOTECAxis.publish: {0} added";
        public const string cAxisReconcile = "SOLNOTECAxis.reconcile()";
        public const string cAxisMergedDisposing = "SOLNOTECAxis.reconcile: {0} merged, disposing";
        public const string cAxisUpdateCamera = "SOLNOTECAxis.update({0})";
        public const string cAxisSendMotion = "SOLNOTECAxis.sendMotion({0}, {1})";
        public const string cAxisSendEvent = "SOLNOTECAxis.sendEvent: ";
        public const string cAxisSendAlert = "SOLNOTECAxis.sendAlert: ";
        /// <summary>The host's cloud service, unless SOLNOTEC_CLOUD_URL names another.</summary>
        public const string cCloudAddress = "https://home.crestron.com";
    }

    public static class SOLNOTECTopics
    {
        /// <summary>The content type of the cameras' JSON param requests.</summary>
        public const string cAxisParam = "application/json";
    }
}
