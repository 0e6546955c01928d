namespace VimApi {
    
    
    [System.Serializable()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:vim25")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("svcutil", "4.6.1055.0")]
    public enum SharesLevel {
        
        /// <remarks/>
        low,
        
        /// <remarks/>
        normal,
        
        /// <remarks/>
        high,
        
        /// <remarks/>
        custom,
    }
}
