/*
 * Defines a SOAP header that carries one Token string and is serialized under the web service's
 * XML namespace.
 */
namespace Dorneno.MireRia.DornenoFileServer {
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://services.example/webservices")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://services.example/webservices", IsNullable=false)]
    public class Header : System.Web.Services.Protocols.SoapHeader {
        
        public string Token;
    }
}
