/*
 * Sends file-system calls as synchronous SOAP document requests over HTTP, through
 * SoapHttpClientProtocol.Invoke, to the address read from settings when the client is built. Each
 * method packs its arguments into an object array in parameter order and invokes the web method of
 * the same name. Methods with a result cast the first element of the returned array to their type;
 * the void methods discard it. HeaderValue is the one piece of shared state: its content at the
 * moment of each call is what the SOAP header carries. A server fault or transport failure comes
 * back as an exception from the call, not as a return value.
 */
namespace Dorneno.MireRia.DornenoFileServer {
    using System.Web.Services;
    using System.Web.Services.Protocols;
    
    
    /// <summary>
    /// Client of the file server's web service (Service.asmx), in the form wsdl.exe writes, with
    /// the web methods that DornenoFileSystemOnServer uses. Its address is the
    /// MireRia_DornenoFileServer_Service setting; every call sends HeaderValue.
    /// </summary>
    [WebServiceBinding(Name="ServiceSoap", Namespace=Service.NS)]
    public class Service : SoapHttpClientProtocol {
        
        /// <summary>
        /// Namespace of every SOAP action (NS + "/" + method name) and of the request and response
        /// elements, so changing it changes what every call sends.
        /// </summary>
        internal const string NS = "http://services.example/webservices";
        
        /// <summary>
        /// Assign it before calling; because each method carries the SoapHeader attribute naming
        /// this field, its current value goes along with every request.
        /// </summary>
        public Header HeaderValue;
        
        public Service() {
            // Read once per instance; assigning Url afterwards points the following calls at
            // another server.
            this.Url = global::Dorneno.MireRia.Properties.Settings.Default.MireRia_DornenoFileServer_Service;
        }
        
        [SoapHeader("HeaderValue")]
        [SoapDocumentMethod(NS + "/Dir", RequestNamespace=NS, ResponseNamespace=NS)]
        public string[] Dir(string sDirectory, string sSearchPattern) {
            // Invoke returns the response's values in order, with the return value at index 0; the
            // argument array must keep the same order as the web method's parameters.
            return (string[])this.Invoke("Dir", new object[] { sDirectory, sSearchPattern })[0];
        }
        
        [SoapHeader("HeaderValue")]
        [SoapDocumentMethod(NS + "/GetSubDir", RequestNamespace=NS, ResponseNamespace=NS)]
        public string[] GetSubDir(string sDirectory) {
            return (string[])this.Invoke("GetSubDir", new object[] { sDirectory })[0];
        }
        
        [SoapHeader("HeaderValue")]
        [SoapDocumentMethod(NS + "/GetFile", RequestNamespace=NS, ResponseNamespace=NS)]
        public byte[] GetFile(string sPath) {
            // The whole file arrives as one byte array, so a large file is held entirely in
            // memory, as PutFile's abData is on the way out.
            return (byte[])this.Invoke("GetFile", new object[] { sPath })[0];
        }
        
        [SoapHeader("HeaderValue")]
        [SoapDocumentMethod(NS + "/PutFile", RequestNamespace=NS, ResponseNamespace=NS)]
        public void PutFile(string sPath, byte[] abData) {
            // Only a server fault or an exception reports failure here; nothing is returned.
            this.Invoke("PutFile", new object[] { sPath, abData });
        }
        
        [SoapHeader("HeaderValue")]
        [SoapDocumentMethod(NS + "/MoveFile", RequestNamespace=NS, ResponseNamespace=NS)]
        public void MoveFile(string sSource, string sTarget, bool bOverWrite) {
            this.Invoke("MoveFile", new object[] { sSource, sTarget, bOverWrite });
        }
        
        [SoapHeader("HeaderValue")]
        [SoapDocumentMethod(NS + "/DeleteFile", RequestNamespace=NS, ResponseNamespace=NS)]
        public bool DeleteFile(string sPath) {
            return (bool)this.Invoke("DeleteFile", new object[] { sPath })[0];
        }
        
        [SoapHeader("HeaderValue")]
        [SoapDocumentMethod(NS + "/GetTimeStamp", RequestNamespace=NS, ResponseNamespace=NS)]
        public string GetTimeStamp(string sPath) {
            return (string)this.Invoke("GetTimeStamp", new object[] { sPath })[0];
        }
        
        [SoapHeader("HeaderValue")]
        [SoapDocumentMethod(NS + "/FileExists", RequestNamespace=NS, ResponseNamespace=NS)]
        public bool FileExists(string sPath) {
            return (bool)this.Invoke("FileExists", new object[] { sPath })[0];
        }
        
        [SoapHeader("HeaderValue")]
        [SoapDocumentMethod(NS + "/FileSize", RequestNamespace=NS, ResponseNamespace=NS)]
        public long FileSize(string sPath) {
            // A 64-bit value, so sizes above the range of int come through intact.
            return (long)this.Invoke("FileSize", new object[] { sPath })[0];
        }
        
        [SoapHeader("HeaderValue")]
        [SoapDocumentMethod(NS + "/FolderExists", RequestNamespace=NS, ResponseNamespace=NS)]
        public bool FolderExists(string sPath) {
            return (bool)this.Invoke("FolderExists", new object[] { sPath })[0];
        }
        
        [SoapHeader("HeaderValue")]
        [SoapDocumentMethod(NS + "/CreateFolder", RequestNamespace=NS, ResponseNamespace=NS)]
        public void CreateFolder(string sPath) {
            this.Invoke("CreateFolder", new object[] { sPath });
        }
        
        [SoapHeader("HeaderValue")]
        [SoapDocumentMethod(NS + "/DeleteFolder", RequestNamespace=NS, ResponseNamespace=NS)]
        public void DeleteFolder(string sPath) {
            this.Invoke("DeleteFolder", new object[] { sPath });
        }
        
        [SoapHeader("HeaderValue")]
        [SoapDocumentMethod(NS + "/CopyFile", RequestNamespace=NS, ResponseNamespace=NS)]
        public void CopyFile(string sSource, string sTarget, bool bOverWrite) {
            this.Invoke("CopyFile", new object[] { sSource, sTarget, bOverWrite });
        }
        
        [SoapHeader("HeaderValue")]
        [SoapDocumentMethod(NS + "/SetTimeStamp", RequestNamespace=NS, ResponseNamespace=NS)]
        public void SetTimeStamp(string sPath, string sTimeStamp) {
            this.Invoke("SetTimeStamp", new object[] { sPath, sTimeStamp });
        }
        
        [SoapHeader("HeaderValue")]
        [SoapDocumentMethod(NS + "/GetServerTempFileName", RequestNamespace=NS, ResponseNamespace=NS)]
        public string GetServerTempFileName() {
            // No parameters, so an empty argument array; the name returned refers to the server's
            // file system.
            return (string)this.Invoke("GetServerTempFileName", new object[0])[0];
        }
        
        [SoapHeader("HeaderValue")]
        [SoapDocumentMethod(NS + "/MoveDirectory", RequestNamespace=NS, ResponseNamespace=NS)]
        public void MoveDirectory(string sSource, string sTarget) {
            this.Invoke("MoveDirectory", new object[] { sSource, sTarget });
        }
        
        [SoapHeader("HeaderValue")]
        [SoapDocumentMethod(NS + "/SplitTiff", RequestNamespace=NS, ResponseNamespace=NS)]
        public string[] SplitTiff(string sTiffFile, string sTargetDir, int iPage) {
            // iPage is passed to the server unchanged; the array returned holds what the server
            // reports for the split.
            return (string[])this.Invoke("SplitTiff", new object[] { sTiffFile, sTargetDir, iPage })[0];
        }
        
        [SoapHeader("HeaderValue")]
        [SoapDocumentMethod(NS + "/SplitTiffEx", RequestNamespace=NS, ResponseNamespace=NS)]
        public string[] SplitTiffEx(string sTiffFile, string sTargetDir, int iPage, int iConvertBWScan) {
            return (string[])this.Invoke("SplitTiffEx", new object[] { sTiffFile, sTargetDir, iPage, iConvertBWScan })[0];
        }
        
        [SoapHeader("HeaderValue")]
        [SoapDocumentMethod(NS + "/RemoveTiff", RequestNamespace=NS, ResponseNamespace=NS)]
        public bool RemoveTiff(string sDSCFilePath, long lStartPos) {
            // lStartPos is a long here, while TiffColor takes its start position as an int, so a
            // position beyond the int range can reach this call but not that one.
            return (bool)this.Invoke("RemoveTiff", new object[] { sDSCFilePath, lStartPos })[0];
        }
        
        [SoapHeader("HeaderValue")]
        [SoapDocumentMethod(NS + "/TiffColor", RequestNamespace=NS, ResponseNamespace=NS)]
        public string TiffColor(string sDSCFilePath, int iStartPos) {
            return (string)this.Invoke("TiffColor", new object[] { sDSCFilePath, iStartPos })[0];
        }
        
        [SoapHeader("HeaderValue")]
        [SoapDocumentMethod(NS + "/GetEmailFiles", RequestNamespace=NS, ResponseNamespace=NS)]
        public string[] GetEmailFiles(string sDirectory, string sSearchPattern, System.DateTime dtSendDate) {
            // The DateTime travels through the XML serializer of the SOAP request along with the
            // folder and pattern.
            return (string[])this.Invoke("GetEmailFiles", new object[] { sDirectory, sSearchPattern, dtSendDate })[0];
        }
        
        [SoapHeader("HeaderValue")]
        [SoapDocumentMethod(NS + "/CountFiles", RequestNamespace=NS, ResponseNamespace=NS)]
        public int CountFiles(string sDirectory) {
            // The count comes back as a 32-bit int.
            return (int)this.Invoke("CountFiles", new object[] { sDirectory })[0];
        }
    }
}
