// String table: kt.dmx(id) gives the SOAP operations, AXL SQL texts, XML tag names, header names, setting keys,
// separators and messages that the callers below read.
public static class kt
{
    // AXL SQL (MonitoredLineService): the devices that have the line {0} (a directory number) as one of
    // their lines, and the devices that have a BLF speed-dial button on it. Columns: see the row tags below.
    private const string DEVICE_COLUMNS =
        "SELECT d.name AS devicename, d.description AS description, tm.name AS modelname, " +
        "NVL(rp.name, '') AS partitionname, n.dnorpattern AS dnorpattern FROM device AS d ";
    /// <summary>
    /// Uses n from the preceding join, so it must come after the join that introduces numplan AS n.
    /// It also ends the query with the WHERE on the directory number. NVL gives '' for a line
    /// without a partition.
    /// </summary>
    private const string DEVICE_JOINS =
        "INNER JOIN typemodel AS tm ON tm.enum = d.tkmodel " +
        "LEFT OUTER JOIN routepartition AS rp ON rp.pkid = n.fkroutepartition " +
        "WHERE n.dnorpattern = '{0}'";
    /// <summary>
    /// Devices that carry the line through devicenumplanmap.
    /// </summary>
    private const string LINE_DEVICES_SQL = DEVICE_COLUMNS +
        "INNER JOIN devicenumplanmap AS dnpm ON dnpm.fkdevice = d.pkid " +
        "INNER JOIN numplan AS n ON n.pkid = dnpm.fknumplan " + DEVICE_JOINS;
    /// <summary>
    /// Devices with a BLF speed dial on the line. Both queries return the same five columns, so one
    /// row reader serves both.
    /// </summary>
    private const string BUTTON_DEVICES_SQL = DEVICE_COLUMNS +
        "INNER JOIN blfspeeddial AS b ON b.fkdevice = d.pkid " +
        "INNER JOIN numplan AS n ON n.pkid = b.fknumplan " + DEVICE_JOINS;

    // RisPort SelectCmDevice (CUCM.cs): RPC/encoded envelope; {0} = the <item href> list, {1} = the multiRef items.
    private const string RIS_CONTENT_TYPE = "text/xml; charset=utf-8";
    private const string RIS_SOAP_ACTION = "http://schemas.cisco.com/ast/soap/action/#RisPort#SelectCmDevice";
    /// <summary>
    /// Selects devices by Name, at most 200 per request. CmSelectionCriteria points to id0 and its
    /// SelectItems to id1, so the ids of added items must not reuse id0 or id1.
    /// </summary>
    private const string RIS_ENVELOPE =
        "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
        "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
        "xmlns:soapenc=\"http://schemas.xmlsoap.org/soap/encoding/\"><soapenv:Body>" +
        "<ns1:SelectCmDevice soapenv:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\" xmlns:ns1=\"http://schemas.cisco.com/ast/soap/\">" +
        "<StateInfo xsi:type=\"xsd:string\"></StateInfo><CmSelectionCriteria href=\"#id0\"/></ns1:SelectCmDevice>" +
        "<multiRef id=\"id0\" soapenc:root=\"0\" soapenv:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\" " +
        "xsi:type=\"ns2:CmSelectionCriteria\" xmlns:ns2=\"http://schemas.cisco.com/ast/soap/\">" +
        "<MaxReturnedDevices xsi:type=\"xsd:unsignedInt\">200</MaxReturnedDevices><Class xsi:type=\"xsd:string\">Any</Class>" +
        "<Model xsi:type=\"xsd:unsignedInt\">255</Model><Status xsi:type=\"xsd:string\">Any</Status>" +
        "<NodeName xsi:type=\"xsd:string\" xsi:nil=\"true\"/><SelectBy xsi:type=\"xsd:string\">Name</SelectBy>" +
        "<SelectItems href=\"#id1\"/></multiRef>" +
        "<multiRef id=\"id1\" soapenc:root=\"0\" soapenv:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\" " +
        "xsi:type=\"soapenc:Array\" soapenc:arrayType=\"ns3:SelectItem[]\" xmlns:ns3=\"http://schemas.cisco.com/ast/soap/\">{0}</multiRef>" +
        "{1}</soapenv:Body></soapenv:Envelope>";
    /// <summary>
    /// One per device. Its {0} must equal the id of a multiRef built from RIS_ITEM.
    /// </summary>
    private const string RIS_ITEM_REF = "<item href=\"#id{0}\"/>";
    /// <summary>
    /// {0} is the same id as in RIS_ITEM_REF; {1} is the device name.
    /// </summary>
    private const string RIS_ITEM =
        "<multiRef id=\"id{0}\" soapenc:root=\"0\" soapenv:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\" " +
        "xsi:type=\"ns4:SelectItem\" xmlns:ns4=\"http://schemas.cisco.com/ast/soap/\"><Item xsi:type=\"xsd:string\">{1}</Item></multiRef>";

    private const string GET_CCM_VERSION = "getCCMVersion";
    private const string VERSION_TAG = "version";
    private const string ROW_TAG = "row";
    private const string NAME_OPEN = "<name>";
    private const string NAME_CLOSE = "</name>";

    /// <summary>
    /// Ids are grouped by the file that reads them. Call sites keep their own id even when the
    /// string is the same. An unknown id throws, so a mistyped id fails at its first call.
    /// </summary>
    public static string dmx(int id)
    {
        switch (id)
        {
            // ---- Controllers/ClientVersionController.cs
            case 8680: return "GET api/clientversion";
            case 8590: return "Error reading the client versions: ";
            case 8627: return "Error reading the client versions";
            case 57229: return "GET api/clientversion hid: ";
            case 57190: return "Error reading the client version of hid: ";
            case 57101:
            case 56212: return " error: ";
            case 57103: return "Error reading the client version";
            case 57136: return "GET api/clientversion/checkupdates hid: ";
            case 57021: return "Client version not registered";
            case 56855: return "A new version is available";
            case 56876: return "No new version available";
            case 56475: return ".";
            case 56341: return "POST api/clientversion hid: ";
            case 56279: return "Error saving the client version of hid: ";
            case 56235: return "Error saving the client version";
            case 56164: return "PUT api/clientversion hid: ";
            case 56095: return "Error updating the client version";
            case 56126: return "The client version could not be updated";
            case 56070: return "Client version not found";
            case 56046: return "DELETE api/clientversion id: ";
            case 55961: return "Error removing the client version id: ";
            case 55569: return ": not removed";
            case 55571: return "The client version could not be removed";

            // ---- Controllers/ClientPackageGeneratorController.cs
            case 60851: return "GET api/getClientPackage";
            case 60708: return "/";                       // "HTTP/1.1" -> "HTTP"
            case 60571: return "HTTPS";
            case 60599: return "console";                 // packageInfo: ValraNix_{protocol}_{host}_console
            case 60603: return "ValraNix_";
            case 60501: return "_";
            case 60577: return "Installer package name created";
            case 60415: return "clientPackagePath";       // AppSettings key: path of the installer package file
            case 60311: return "Installer package file not found for group ";
            case 60272: return " error: ";
            case 60174: return "application/octet-stream";

            // ---- AXLAPI/CUCM.cs (RisPort SelectCmDevice): GetInfoForDevices
            case 86259: return RIS_CONTENT_TYPE;
            case 86103: return "SOAPAction";
            case 86112: return RIS_SOAP_ACTION;
            case 88096: return RIS_ENVELOPE;
            case 86360: return RIS_ITEM_REF;
            case 86714: return RIS_ITEM;
            case 86051: return "TotalDevicesFound";
            case 85976: return "multiRef";
            case 85897: return "xsi:type";
            case 85949: return "ns1:CmDevice";
            case 85881: return "Name";
            case 85803: return "Description";
            case 85815: return "DirNumber";
            case 85697: return "IpAddress";
            // ---- AXLAPI/CUCM.cs: GetIPForDevice
            case 83405: return RIS_CONTENT_TYPE;
            case 83457: return "SOAPAction";
            case 83466: return RIS_SOAP_ACTION;
            case 85345: return RIS_ENVELOPE;
            case 83412: return RIS_ITEM_REF;
            case 83452: return RIS_ITEM;
            case 83434: return "TotalDevicesFound";
            case 83098: return "Device {0} not found on {1}";
            case 83011: return "multiRef";
            case 83014: return "xsi:type";
            case 83025: return "ns1:CmDevice";
            case 83036: return "Name";
            case 83043: return "IpAddress";

            // ---- RsaXmlExtensions.cs (RSA key as .NET XML)
            case 123279: return "RSAKeyValue";
            case 123218: return "Invalid XML RSA key.";
            case 123298: return "Modulus";
            case 123311: return "Exponent";
            case 123318: return "P";
            case 123320: return "Q";
            case 123322: return "DP";
            case 123327: return "DQ";
            case 123200: return "InverseQ";
            case 123211: return "D";
            // Format slots 0 to 7 follow the element order Modulus, Exponent, P, Q, DP, DQ,
            // InverseQ, D; callers must pass the values in that order.
            case 123006: return "<RSAKeyValue><Modulus>{0}</Modulus><Exponent>{1}</Exponent><P>{2}</P><Q>{3}</Q>" +
                                "<DP>{4}</DP><DQ>{5}</DQ><InverseQ>{6}</InverseQ><D>{7}</D></RSAKeyValue>";

            // ---- mirovik/console/services/AxlService.cs
            case 117157: return "5000";                   // request timeout, ms
            case 116485: return "true";                   // ignore the proxy
            case 116637: return "executeSQLQuery";
            case 116422:
            case 116344: return GET_CCM_VERSION;
            case 116476:
            case 116230: return VERSION_TAG;              // <componentVersion><version>
            case 116360: return "AXL test request done, CUCM version: ";
            case 116245: return "CUCM version read: ";
            // These four pieces are joined into one message; each ends with the space the next one
            // needs.
            case 116057: return "No CUCM server answered the AXL request. ";
            case 115998: return "Check the primary, secondary and tertiary AXL servers, ";
            case 115924: return "the AXL service user and password, ";
            case 115850: return "and that the Cisco AXL Web Service is active.";
            case 115356: return "Valid CUCM found, version: ";
            case 130700: return "on";                     // HLog status that logs the device in
            case 130572: return "updatePhone";
            case 130616:
            case 129806: return NAME_OPEN;
            // Begins with NAME_CLOSE so that the device name goes between NAME_OPEN and this
            // string, followed by the HLog status.
            case 130497: return NAME_CLOSE + "<hlogStatus>On</hlogStatus>";
            case 130533: return NAME_CLOSE + "<hlogStatus>Off</hlogStatus>";
            case 130440: return "applyPhone";
            // applyPhone needs only the name, so it is closed by plain NAME_CLOSE.
            case 129112: return NAME_CLOSE;

            // ---- mirovik/console/services/MonitoredLineService.cs
            case 130454: return LINE_DEVICES_SQL;
            case 129821: return BUTTON_DEVICES_SQL;
            case 130789:
            case 130567: return ROW_TAG;
            // These tags match the AS aliases in DEVICE_COLUMNS; renaming one side requires
            // renaming the other.
            case 129072:
            case 128698: return "devicename";
            case 129068: return "{0}";
            case 128583: return "description";
            case 128595: return "modelname";
            case 128607: return "partitionname";
            case 128426: return "dnorpattern";

            default: throw new System.ArgumentOutOfRangeException(nameof(id), id, "No string with this id");
        }
    }
}
