namespace VimApi {
    
    
    [System.Serializable()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:vim25")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("svcutil", "4.6.1055.0")]
    public enum PerfSummaryType {
        
        /// <remarks/>
        average,
        
        /// <remarks/>
        maximum,
        
        /// <remarks/>
        minimum,
        
        /// <remarks/>
        latest,
        
        /// <remarks/>
        summation,
        
        /// <remarks/>
        none,
    }
}
