/*
 * Builds an update request for a directory number from values that callers set through properties,
 * then sends it through the AXLRequest base class. Each property is a thin wrapper over a private
 * backing field, and many of them are write-only. SendRequest reads a selection of those fields at
 * call time and formats them into a fixed XML template. It optionally echoes the result to the
 * console, then passes it to the inherited send method with an update operation code. Callers
 * construct the object with server credentials, set the properties, and only then call
 * SendRequest.
 */
using System;
using System.Xml;

namespace AXLAPI
{
    /// <summary>
    /// Overrides SendRequest from AXLRequest, and the body is built from field values at the moment
    /// of sending, so later property changes affect only later sends.
    /// </summary>
    public class UpdateLine:AXLRequest
    {
        private string m_extension;
        /// <summary>
        /// Directory number
        /// </summary>
        public string Extension
        {
            get { return m_extension; }
            set { m_extension = value; }
        }

        private string m_routePartition;
        /// <summary>
        /// Partition name
        /// </summary>
        public string RoutePartition
        {
            get { return m_routePartition; }
            set { m_routePartition = value; }
        }

        private string m_label;
       
        /// <summary>
        /// ASCII Name
        /// </summary>
        public string Label
        {
            get { return m_label; }
            set { m_label = value; }
        }
	
        private string m_display;
        /// <summary>
        /// Unicode Name
        /// </summary>
        public string Display
        {
            get { return m_display; }
            set { m_display = value; }
        }

        /// <summary>
        /// Kept as a string, so no numeric parsing or range check happens when it is set.
        /// </summary>
        private string m_maxNumCalls;

        /// <summary>
        /// Count of allowed calls.
        /// </summary>
        public string MaxNumCalls
        {
            get { return m_maxNumCalls; }
            set { m_maxNumCalls = value; }
        }
	
	

        private string m_busyTrigger;

        /// <summary>
        /// Busy trigger value.
        /// </summary>
        public string BusyTrigger
        {
            get { return m_busyTrigger; }
            set { m_busyTrigger = value; }
        }

        private string m_callInfoDisplay;

        public string CallInfoDisplay
        {
            get { return m_callInfoDisplay; }
            set { m_callInfoDisplay = value; }
        }

        private bool m_callerName;

        public bool CallerName
        {
            get { return m_callerName; }
            set { m_callerName = value; }
        }

        private bool m_callerNumber;

        public bool CallerNumber
        {
            get { return m_callerNumber; }
            set { m_callerNumber = value; }
        }

        private bool m_redirectedNumber;

        public bool RedirectedNumber
        {
            get { return m_redirectedNumber; }
            set { m_redirectedNumber = value; }
        }

        private bool m_dialedNumber;

        public bool DialedNumber
        {
            get { return m_dialedNumber; }
            set { m_dialedNumber = value; }
        }

          /// <summary>
          /// Write-only, since there is no getter; the stored value is read only inside this class,
          /// where SendRequest passes it as a format argument.
          /// </summary>
          private string m_voiceMailProfile;

        public string VoiceMailProfile
        {
            set { m_voiceMailProfile = value; }
        }

          /// <summary>
          /// Write-only like the other settings below; callers cannot read back what they assigned.
          /// </summary>
          private string m_callingSearchSpace;

        public string CallingSearchSpace
        {
            set { m_callingSearchSpace = value; }
        }
        private string m_description;

        public string Description
        {
            set { m_description = value; }
        }

        private string m_alertingName;

        public string AlertingName
        {
            set { m_alertingName = value; }
        }

        /// <summary>
        /// The forward settings below come in pairs, a plain name and an Int name, and SendRequest
        /// passes each pair in that order.
        /// </summary>
        private string m_callForwardAll;

        public string CallForwardAll
        {
            set { m_callForwardAll = value; }
        }

        private string m_callForwardAlternateParty;

        public string CallForwardAlternateParty
        {
            set { m_callForwardAlternateParty = value; }
        }

        private string m_callForwardBusy;

        public string CallForwardBusy
        {
            set { m_callForwardBusy = value; }
        }
	
            	


        private string m_callForwardBusyInt;

        public string CallForwardBusyInt
        {
            set { m_callForwardBusyInt = value; }
        }

        private string m_callForwardNoAnswer;

        public string CallForwardNoAnswer
        {
            set { m_callForwardNoAnswer = value; }
        }

        private string m_callForwardNoAnswerInt;

        public string CallForwardNoAnswerInt
        {
            set { m_callForwardNoAnswerInt = value; }
        }


        private string m_callForwardNoCoverage;

        public string CallForwardNoCoverage
        {
            set { m_callForwardNoCoverage = value; }
        }

        private string m_callForwardNoCoverageInt;

        public string CallForwardNoCoverageInt
        {
            set { m_callForwardNoCoverageInt = value; }
        }

        private string m_callForwardNotRegistered;

        public string CallForwardNotRegistered
        {
            set { m_callForwardNotRegistered = value; }
        }


        private string m_callForwardNotRegisteredInt;

        public string CallForwardNotRegisteredInt
        {
            set { m_callForwardNotRegisteredInt = value; }
        }
	

        /// <summary>
        /// Fixed XML fragment with hard-coded values for most elements, such as usage Device,
        /// dialPlanName NANP and pattern class TRANSLATION_PATTERN. Each segment ends with a space
        /// and CRLF, so the text that is sent spans several lines.
        /// </summary>
        private string commandString =

"<pattern>%s</pattern><description>%s</description><routePartitionName>%s</routePartitionName> \r\n" +
"   <usage>Device</usage><patternUrgency>f</patternUrgency><provideOutsideDialtone>f</provideOutsideDialtone> \r\n" +
"   <patternPrecedence>Default</patternPrecedence><routeFilterName /><releaseClause>No Error</releaseClause><calledPartyTransformationMask /> \r\n" +
"   <prefixDigitsOut /><calledPartyPrefixDigitsOut /> \r\n" +
"   <callingLinePresentationBit>Default</callingLinePresentationBit><callingPartyPrefixDigitsOut /> \r\n" +
"   <dialPlanName>NANP</dialPlanName> <digitDiscardInstructionName /> \r\n" +
"   <callingPartyTransformationMask /><useCallingPartyPhoneMask>Off</useCallingPartyPhoneMask> \r\n" +
"   <patternType><class>TRANSLATION_PATTERN</class></patternType> \r\n" +
"   <externalCallControlProfile /><wirelessFlags>Do not Wait for Subscriber</wirelessFlags><callingLineCallerName>Default</callingLineCallerName> <nglInformationVariableType /> \r\n" +
"   <urgentPriority>f</urgentPriority><blockEnable>f</blockEnable>";

        /// <summary>
        /// Only forwards the connection details to AXLRequest and gives no property a default, so
        /// unset strings stay null and unset flags stay false.
        /// </summary>
        public UpdateLine(string server, string username, string password)
            : base(server, username, password)
        {

        }

        /// <summary>
        /// Reads the fields at call time, so any property assigned after construction but before
        /// this call is included.
        /// </summary>
        public override XmlDocument SendRequest()
        {
            // Arguments go in this order: extension, partition, alerting name, the paired forward
            // targets, then calling search space and voice mail profile.
            string commandStr = string.Format(commandString, m_extension,m_routePartition,
                m_alertingName, m_callForwardAll,
                m_callForwardAlternateParty, m_callForwardBusy, m_callForwardBusyInt, m_callForwardNoAnswer,
                m_callForwardNoAnswerInt,m_callForwardNoCoverage,m_callForwardNoCoverageInt,
                m_callForwardNotRegistered, m_callForwardNotRegisteredInt,
              m_callingSearchSpace,m_voiceMailProfile);

            // Writes the exact body before it is sent, so it still appears on the console when the
            // send itself fails.
            if (m_debug)
            {
                Console.WriteLine(commandStr);
            }
            // Passes the formatted body with the OPERATION_SQLUPDATE code to the base overload and
            // returns its XmlDocument directly to the caller.
            return base.SendRequest(OPERATION_SQLUPDATE, commandStr);
        }
    }
}
