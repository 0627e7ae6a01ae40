/*
 * The web reference to the control server's vControlService (SOAP 1.1, document/literal, wrapped).
 * Every element is qualified in the service namespace; an array result is its return element repeated.
 */
using System;
using System.ComponentModel;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace Sellano.vMonitor.VCR
{
    /// <summary>
    /// Client proxy over SoapHttpClientProtocol; no Url is set here, so the caller sets Url before
    /// the first call. Each method passes its own name to Invoke, which finds this method by that
    /// name to read its SOAP attributes, so a renamed method must keep the string in step.
    /// </summary>
    [WebServiceBinding(Name = "vControlServiceSoapBinding", Namespace = Ns)]
    [DesignerCategory("code")]
    public class VControlService : SoapHttpClientProtocol
    {
        /// <summary>
        /// Shared by the binding, every request and response wrapper and each XmlType below, so all
        /// elements serialize in one namespace.
        /// </summary>
        internal const string Ns = "urn:vdp:vControlService";

        /// <summary>
        /// An empty action sends an empty SOAPAction header; Wrapped puts the parameters as child
        /// elements of an element named after the operation, and the answer's return element
        /// becomes item 0 of Invoke's result.
        /// </summary>
        [SoapDocumentMethod("", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return")]
        public SessionInfo login(string username, string password, ClientInfo client)
        {
            return (SessionInfo)Invoke("login", new object[] { username, password, client })[0];
        }

        [SoapDocumentMethod("", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void logout(string sessionId)
        {
            Invoke("logout", new object[] { sessionId });
        }

        [SoapDocumentMethod("", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return")]
        public SessionInfo refresh(string sessionId)
        {
            return (SessionInfo)Invoke("refresh", new object[] { sessionId })[0];
        }

        [SoapDocumentMethod("", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return")]
        public ConfigValue[] getAppConfig(string sessionId)
        {
            return (ConfigValue[])Invoke("getAppConfig", new object[] { sessionId })[0];
        }

        [SoapDocumentMethod("", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return")]
        public Endpoint[] getAllEndpoints(string sessionId)
        {
            return (Endpoint[])Invoke("getAllEndpoints", new object[] { sessionId })[0];
        }

        [SoapDocumentMethod("", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return")]
        public Endpoint[] getEndpointList(string sessionId)
        {
            return (Endpoint[])Invoke("getEndpointList", new object[] { sessionId })[0];
        }

        [SoapDocumentMethod("", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return")]
        public long saveCallEvent(string sessionId, DateTime clientTime, [XmlIgnore] bool clientTimeSpecified, CallEvent callEvent)
        {
            // The boxed result must be a long; unboxing to any other type throws
            // InvalidCastException.
            return (long)Invoke("saveCallEvent", new object[] { sessionId, clientTime, clientTimeSpecified, callEvent })[0];
        }

        [SoapDocumentMethod("", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void log(string sessionId, [XmlElement("activities")] Activity[] activities, DateTime clientTime, [XmlIgnore] bool clientTimeSpecified)
        {
            Invoke("log", new object[] { sessionId, activities, clientTime, clientTimeSpecified });
        }

        [SoapDocumentMethod("", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return")]
        public string fetchDataSet(string sessionId, string key, DateTime since, [XmlIgnore] bool sinceSpecified)
        {
            // since is sent only when sinceSpecified is true, in the same way as clientTime in
            // saveCallEvent.
            return (string)Invoke("fetchDataSet", new object[] { sessionId, key, since, sinceSpecified })[0];
        }

        [SoapDocumentMethod("", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void updateEndpointInfo(string sessionId, Endpoint endpoint)
        {
            Invoke("updateEndpointInfo", new object[] { sessionId, endpoint });
        }

        [SoapDocumentMethod("", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return")]
        public Layout[] getLayouts(string sessionId, long endpointId)
        {
            return (Layout[])Invoke("getLayouts", new object[] { sessionId, endpointId })[0];
        }

        [SoapDocumentMethod("", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void saveLayout(string sessionId, Layout layout)
        {
            Invoke("saveLayout", new object[] { sessionId, layout });
        }

        [SoapDocumentMethod("", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void deleteLayout(string sessionId, long layoutId)
        {
            Invoke("deleteLayout", new object[] { sessionId, layoutId });
        }

        [SoapDocumentMethod("", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return")]
        public string getSourceLabels(string sessionId, long endpointId)
        {
            return (string)Invoke("getSourceLabels", new object[] { sessionId, endpointId })[0];
        }

        [SoapDocumentMethod("", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void updateSourceLabel(string sessionId, long endpointId, string labelInfo)
        {
            Invoke("updateSourceLabel", new object[] { sessionId, endpointId, labelInfo });
        }
    }

    /// <summary>
    /// Serialized as the member's name, for example "Linux".
    /// </summary>
    public enum Platform { Windows, Linux, Mac }

    [XmlType(Namespace = VControlService.Ns)]
    public class ClientInfo
    {
        public Platform platform;
        /// <summary>
        /// platform is written only when this is true; as Windows is the default value, leaving it
        /// false sends no platform at all rather than Windows.
        /// </summary>
        [XmlIgnore] public bool platformSpecified;
        public string appType;
        public string macAddress;
        public string computerName;
        public string version;
        public DateTime clientClockTime;
        /// <summary>
        /// Same pattern: clientClockTime goes out only when this flag is set.
        /// </summary>
        [XmlIgnore] public bool clientClockTimeSpecified;
        public string miscData;
    }

    [XmlType(Namespace = VControlService.Ns)]
    public class SessionInfo
    {
        /// <summary>
        /// Passed as the first argument of each operation other than login.
        /// </summary>
        public string sessionId;
        /// <summary>
        /// Has no Specified flag, so it is always part of the serialized type.
        /// </summary>
        public DateTime lastConfigUpdatedTime;
        public bool admin;
    }

    [XmlType(Namespace = VControlService.Ns)]
    public class ConfigValue
    {
        public string key;
        public string value;
    }

    [XmlType(Namespace = VControlService.Ns)]
    public class Endpoint
    {
        /// <summary>
        /// The key MonitorManager uses for its monitors, endpoints and history entries.
        /// </summary>
        public long id;
        public string name;
        public string address;
        public string username;
        public string password;
        public string driverId;
        public string model;
        public string serialNumber;
        public string firmwareVersion;
        /// <summary>
        /// MonitorManager stores JSON here holding model and serialNumber and sends the record back
        /// through updateEndpointInfo.
        /// </summary>
        public string miscData;
    }

    [XmlType(Namespace = VControlService.Ns)]
    public class CallEvent
    {
        public long id;
        /// <summary>
        /// While false, id is left out of the serialized CallEvent.
        /// </summary>
        [XmlIgnore] public bool idSpecified;
    }

    [XmlType(Namespace = VControlService.Ns)]
    public class Activity
    {
        public string type;
        public string description;
        public DateTime time;
        [XmlIgnore] public bool timeSpecified;
        public long endpointId;
        /// <summary>
        /// Both Specified flags start false, so time and endpointId are omitted unless the sender
        /// sets them.
        /// </summary>
        [XmlIgnore] public bool endpointIdSpecified;
    }

    [XmlType(Namespace = VControlService.Ns)]
    public class Layout
    {
        public long id;
        public long endpointId;
        public string name;
    }
}
