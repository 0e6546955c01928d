namespace VimApi {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="urn:pbm", ConfigurationName="VimApi.PbmPortType")]
    [System.Xml.Serialization.XmlSerializerAssemblyAttribute()]
    public interface PbmPortType {
        
        // CODEGEN: Generating message contract since the operation PbmRetrieveServiceContent is neither RPC nor document wrapped.
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:pbm/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.OperationContractAttribute(Action="urn:pbm/6.7.1", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        PbmServiceInstanceContent PbmRetrieveServiceContent(ManagedObjectReference _this);
        
        // CODEGEN: Generating message contract since the operation PbmRetrieveServiceContent is neither RPC nor document wrapped.
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:pbm/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginPbmRetrieveServiceContent(ManagedObjectReference _this, System.AsyncCallback callback, object asyncState);
        
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        PbmServiceInstanceContent EndPbmRetrieveServiceContent(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation PbmCheckCompliance is neither RPC nor document wrapped.
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:pbm/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(PbmFault), Action="urn:pbm/6.7.1", Name="PbmFaultFault")]
        [System.ServiceModel.OperationContractAttribute(Action="urn:pbm/6.7.1", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        PbmCheckComplianceResponse PbmCheckCompliance(PbmCheckComplianceRequest request);
        
        // CODEGEN: Generating message contract since the operation PbmCheckCompliance is neither RPC nor document wrapped.
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:pbm/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginPbmCheckCompliance(PbmCheckComplianceRequest request, System.AsyncCallback callback, object asyncState);
        
        PbmCheckComplianceResponse EndPbmCheckCompliance(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation PbmFetchComplianceResult is neither RPC nor document wrapped.
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:pbm/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(PbmFault), Action="urn:pbm/6.7.1", Name="PbmFaultFault")]
        [System.ServiceModel.OperationContractAttribute(Action="urn:pbm/6.7.1", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        PbmFetchComplianceResultResponse PbmFetchComplianceResult(PbmFetchComplianceResultRequest request);
        
        // CODEGEN: Generating message contract since the operation PbmFetchComplianceResult is neither RPC nor document wrapped.
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:pbm/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginPbmFetchComplianceResult(PbmFetchComplianceResultRequest request, System.AsyncCallback callback, object asyncState);
        
        PbmFetchComplianceResultResponse EndPbmFetchComplianceResult(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation PbmCheckRollupCompliance is neither RPC nor document wrapped.
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:pbm/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(PbmFault), Action="urn:pbm/6.7.1", Name="PbmFaultFault")]
        [System.ServiceModel.OperationContractAttribute(Action="urn:pbm/6.7.1", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        PbmCheckRollupComplianceResponse PbmCheckRollupCompliance(PbmCheckRollupComplianceRequest request);
        
        // CODEGEN: Generating message contract since the operation PbmCheckRollupCompliance is neither RPC nor document wrapped.
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:pbm/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginPbmCheckRollupCompliance(PbmCheckRollupComplianceRequest request, System.AsyncCallback callback, object asyncState);
        
        PbmCheckRollupComplianceResponse EndPbmCheckRollupCompliance(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation PbmFetchRollupComplianceResult is neither RPC nor document
        // wrapped.
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:pbm/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(PbmFault), Action="urn:pbm/6.7.1", Name="PbmFaultFault")]
        [System.ServiceModel.OperationContractAttribute(Action="urn:pbm/6.7.1", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        PbmFetchRollupComplianceResultResponse PbmFetchRollupComplianceResult(PbmFetchRollupComplianceResultRequest request);
        
        // CODEGEN: Generating message contract since the operation PbmFetchRollupComplianceResult is neither RPC nor document
        // wrapped.
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:pbm/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginPbmFetchRollupComplianceResult(PbmFetchRollupComplianceResultRequest request, System.AsyncCallback callback, object asyncState);
        
        PbmFetchRollupComplianceResultResponse EndPbmFetchRollupComplianceResult(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation PbmQueryByRollupComplianceStatus is neither RPC nor document
        // wrapped.
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:pbm/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(InvalidArgument), Action="urn:pbm/6.7.1", Name="InvalidArgumentFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(PbmFault), Action="urn:pbm/6.7.1", Name="PbmFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.OperationContractAttribute(Action="urn:pbm/6.7.1", ReplyAction="*")]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        PbmQueryByRollupComplianceStatusResponse PbmQueryByRollupComplianceStatus(PbmQueryByRollupComplianceStatusRequest request);
        
        // CODEGEN: Generating message contract since the operation PbmQueryByRollupComplianceStatus is neither RPC nor document
        // wrapped.
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:pbm/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginPbmQueryByRollupComplianceStatus(PbmQueryByRollupComplianceStatusRequest request, System.AsyncCallback callback, object asyncState);
        
        PbmQueryByRollupComplianceStatusResponse EndPbmQueryByRollupComplianceStatus(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation PbmQueryMatchingHub is neither RPC nor document wrapped.
        [System.ServiceModel.FaultContractAttribute(typeof(PbmFault), Action="urn:pbm/6.7.1", Name="PbmFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:pbm/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.OperationContractAttribute(Action="urn:pbm/6.7.1", ReplyAction="*")]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        PbmQueryMatchingHubResponse PbmQueryMatchingHub(PbmQueryMatchingHubRequest request);
        
        // CODEGEN: Generating message contract since the operation PbmQueryMatchingHub is neither RPC nor document wrapped.
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:pbm/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginPbmQueryMatchingHub(PbmQueryMatchingHubRequest request, System.AsyncCallback callback, object asyncState);
        
        PbmQueryMatchingHubResponse EndPbmQueryMatchingHub(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation PbmQueryMatchingHubWithSpec is neither RPC nor document
        // wrapped.
        [System.ServiceModel.FaultContractAttribute(typeof(PbmFault), Action="urn:pbm/6.7.1", Name="PbmFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:pbm/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.OperationContractAttribute(Action="urn:pbm/6.7.1", ReplyAction="*")]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        PbmQueryMatchingHubWithSpecResponse PbmQueryMatchingHubWithSpec(PbmQueryMatchingHubWithSpecRequest request);
        
        // CODEGEN: Generating message contract since the operation PbmQueryMatchingHubWithSpec is neither RPC nor document
        // wrapped.
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:pbm/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginPbmQueryMatchingHubWithSpec(PbmQueryMatchingHubWithSpecRequest request, System.AsyncCallback callback, object asyncState);
        
        PbmQueryMatchingHubWithSpecResponse EndPbmQueryMatchingHubWithSpec(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation PbmCheckCompatibility is neither RPC nor document wrapped.
        [System.ServiceModel.OperationContractAttribute(Action="urn:pbm/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:pbm/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        PbmCheckCompatibilityResponse PbmCheckCompatibility(PbmCheckCompatibilityRequest request);
        
        // CODEGEN: Generating message contract since the operation PbmCheckCompatibility is neither RPC nor document wrapped.
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:pbm/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginPbmCheckCompatibility(PbmCheckCompatibilityRequest request, System.AsyncCallback callback, object asyncState);
        
        PbmCheckCompatibilityResponse EndPbmCheckCompatibility(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation PbmCheckCompatibilityWithSpec is neither RPC nor document
        // wrapped.
        [System.ServiceModel.OperationContractAttribute(Action="urn:pbm/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:pbm/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        PbmCheckCompatibilityWithSpecResponse PbmCheckCompatibilityWithSpec(PbmCheckCompatibilityWithSpecRequest request);
        
        // CODEGEN: Generating message contract since the operation PbmCheckCompatibilityWithSpec is neither RPC nor document
        // wrapped.
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:pbm/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginPbmCheckCompatibilityWithSpec(PbmCheckCompatibilityWithSpecRequest request, System.AsyncCallback callback, object asyncState);
        
        PbmCheckCompatibilityWithSpecResponse EndPbmCheckCompatibilityWithSpec(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation PbmCheckRequirements is neither RPC nor document wrapped.
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:pbm/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(PbmFault), Action="urn:pbm/6.7.1", Name="PbmFaultFault")]
        [System.ServiceModel.OperationContractAttribute(Action="urn:pbm/6.7.1", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        PbmCheckRequirementsResponse PbmCheckRequirements(PbmCheckRequirementsRequest request);
        
        // CODEGEN: Generating message contract since the operation PbmCheckRequirements is neither RPC nor document wrapped.
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:pbm/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginPbmCheckRequirements(PbmCheckRequirementsRequest request, System.AsyncCallback callback, object asyncState);
        
        PbmCheckRequirementsResponse EndPbmCheckRequirements(System.IAsyncResult result);

        // CODEGEN: Generating message contract since the operation PbmFetchResourceType is neither RPC nor document wrapped.
        [System.ServiceModel.OperationContractAttribute(Action="urn:pbm/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:pbm/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        PbmFetchResourceTypeResponse PbmFetchResourceType(PbmFetchResourceTypeRequest request);
        
        // CODEGEN: Generating message contract since the operation PbmFetchResourceType is neither RPC nor document wrapped.
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:pbm/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginPbmFetchResourceType(PbmFetchResourceTypeRequest request, System.AsyncCallback callback, object asyncState);
        
        PbmFetchResourceTypeResponse EndPbmFetchResourceType(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation PbmFetchVendorInfo is neither RPC nor document wrapped.
        [System.ServiceModel.OperationContractAttribute(Action="urn:pbm/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:pbm/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        PbmFetchVendorInfoResponse PbmFetchVendorInfo(PbmFetchVendorInfoRequest request);
        
        // CODEGEN: Generating message contract since the operation PbmFetchVendorInfo is neither RPC nor document wrapped.
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:pbm/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginPbmFetchVendorInfo(PbmFetchVendorInfoRequest request, System.AsyncCallback callback, object asyncState);
        
        PbmFetchVendorInfoResponse EndPbmFetchVendorInfo(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation PbmFetchCapabilityMetadata is neither RPC nor document wrapped.
        [System.ServiceModel.OperationContractAttribute(Action="urn:pbm/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:pbm/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        PbmFetchCapabilityMetadataResponse PbmFetchCapabilityMetadata(PbmFetchCapabilityMetadataRequest request);
        
        // CODEGEN: Generating message contract since the operation PbmFetchCapabilityMetadata is neither RPC nor document wrapped.
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:pbm/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginPbmFetchCapabilityMetadata(PbmFetchCapabilityMetadataRequest request, System.AsyncCallback callback, object asyncState);
        
        PbmFetchCapabilityMetadataResponse EndPbmFetchCapabilityMetadata(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation PbmFetchCapabilitySchema is neither RPC nor document wrapped.
        [System.ServiceModel.OperationContractAttribute(Action="urn:pbm/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(PbmFault), Action="urn:pbm/6.7.1", Name="PbmFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:pbm/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        PbmFetchCapabilitySchemaResponse PbmFetchCapabilitySchema(PbmFetchCapabilitySchemaRequest request);
        
        // CODEGEN: Generating message contract since the operation PbmFetchCapabilitySchema is neither RPC nor document wrapped.
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:pbm/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginPbmFetchCapabilitySchema(PbmFetchCapabilitySchemaRequest request, System.AsyncCallback callback, object asyncState);
        
        PbmFetchCapabilitySchemaResponse EndPbmFetchCapabilitySchema(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation PbmCreate is neither RPC nor document wrapped.
        [System.ServiceModel.OperationContractAttribute(Action="urn:pbm/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(PbmFaultProfileStorageFault), Action="urn:pbm/6.7.1", Name="PbmFaultProfileStorageFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(InvalidArgument), Action="urn:pbm/6.7.1", Name="InvalidArgumentFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(PbmDuplicateName), Action="urn:pbm/6.7.1", Name="PbmDuplicateNameFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:pbm/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        PbmProfileId PbmCreate(ManagedObjectReference _this, PbmCapabilityProfileCreateSpec createSpec);
        
        // CODEGEN: Generating message contract since the operation PbmCreate is neither RPC nor document wrapped.
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:pbm/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginPbmCreate(ManagedObjectReference _this, PbmCapabilityProfileCreateSpec createSpec, System.AsyncCallback callback, object asyncState);
        
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        PbmProfileId EndPbmCreate(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation PbmUpdate is neither RPC nor document wrapped.
        [System.ServiceModel.OperationContractAttribute(Action="urn:pbm/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(PbmFaultProfileStorageFault), Action="urn:pbm/6.7.1", Name="PbmFaultProfileStorageFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(InvalidArgument), Action="urn:pbm/6.7.1", Name="InvalidArgumentFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:pbm/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        void PbmUpdate(ManagedObjectReference _this, PbmProfileId profileId, PbmCapabilityProfileUpdateSpec updateSpec);
        
        // CODEGEN: Generating message contract since the operation PbmUpdate is neither RPC nor document wrapped.
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:pbm/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginPbmUpdate(ManagedObjectReference _this, PbmProfileId profileId, PbmCapabilityProfileUpdateSpec updateSpec, System.AsyncCallback callback, object asyncState);
        
        void EndPbmUpdate(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation PbmDelete is neither RPC nor document wrapped.
        [System.ServiceModel.OperationContractAttribute(Action="urn:pbm/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:pbm/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        PbmDeleteResponse PbmDelete(PbmDeleteRequest request);
        
        // CODEGEN: Generating message contract since the operation PbmDelete is neither RPC nor document wrapped.
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:pbm/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginPbmDelete(PbmDeleteRequest request, System.AsyncCallback callback, object asyncState);
        
        PbmDeleteResponse EndPbmDelete(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation PbmQueryProfile is neither RPC nor document wrapped.
        [System.ServiceModel.OperationContractAttribute(Action="urn:pbm/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(InvalidArgument), Action="urn:pbm/6.7.1", Name="InvalidArgumentFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:pbm/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        PbmQueryProfileResponse PbmQueryProfile(PbmQueryProfileRequest request);
        
        // CODEGEN: Generating message contract since the operation PbmQueryProfile is neither RPC nor document wrapped.
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:pbm/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginPbmQueryProfile(PbmQueryProfileRequest request, System.AsyncCallback callback, object asyncState);
        
        PbmQueryProfileResponse EndPbmQueryProfile(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation PbmRetrieveContent is neither RPC nor document wrapped.
        [System.ServiceModel.OperationContractAttribute(Action="urn:pbm/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:pbm/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(InvalidArgument), Action="urn:pbm/6.7.1", Name="InvalidArgumentFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        PbmRetrieveContentResponse PbmRetrieveContent(PbmRetrieveContentRequest request);
        
        // CODEGEN: Generating message contract since the operation PbmRetrieveContent is neither RPC nor document wrapped.
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:pbm/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginPbmRetrieveContent(PbmRetrieveContentRequest request, System.AsyncCallback callback, object asyncState);
        
        PbmRetrieveContentResponse EndPbmRetrieveContent(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation PbmQueryAssociatedProfiles is neither RPC nor document wrapped.
        [System.ServiceModel.OperationContractAttribute(Action="urn:pbm/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(PbmFault), Action="urn:pbm/6.7.1", Name="PbmFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:pbm/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        PbmQueryAssociatedProfilesResponse PbmQueryAssociatedProfiles(PbmQueryAssociatedProfilesRequest request);
        
        // CODEGEN: Generating message contract since the operation PbmQueryAssociatedProfiles is neither RPC nor document wrapped.
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:pbm/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginPbmQueryAssociatedProfiles(PbmQueryAssociatedProfilesRequest request, System.AsyncCallback callback, object asyncState);
        
        PbmQueryAssociatedProfilesResponse EndPbmQueryAssociatedProfiles(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation PbmQueryAssociatedProfile is neither RPC nor document wrapped.
        [System.ServiceModel.OperationContractAttribute(Action="urn:pbm/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(PbmFault), Action="urn:pbm/6.7.1", Name="PbmFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:pbm/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        PbmQueryAssociatedProfileResponse PbmQueryAssociatedProfile(PbmQueryAssociatedProfileRequest request);
        
        // CODEGEN: Generating message contract since the operation PbmQueryAssociatedProfile is neither RPC nor document wrapped.
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:pbm/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginPbmQueryAssociatedProfile(PbmQueryAssociatedProfileRequest request, System.AsyncCallback callback, object asyncState);
        
        PbmQueryAssociatedProfileResponse EndPbmQueryAssociatedProfile(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation PbmQueryAssociatedEntity is neither RPC nor document wrapped.
        [System.ServiceModel.OperationContractAttribute(Action="urn:pbm/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(PbmFault), Action="urn:pbm/6.7.1", Name="PbmFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:pbm/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        PbmQueryAssociatedEntityResponse PbmQueryAssociatedEntity(PbmQueryAssociatedEntityRequest request);
        
        // CODEGEN: Generating message contract since the operation PbmQueryAssociatedEntity is neither RPC nor document wrapped.
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:pbm/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginPbmQueryAssociatedEntity(PbmQueryAssociatedEntityRequest request, System.AsyncCallback callback, object asyncState);
        
        PbmQueryAssociatedEntityResponse EndPbmQueryAssociatedEntity(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation PbmQueryDefaultRequirementProfile is neither RPC nor document
        // wrapped.
        [System.ServiceModel.FaultContractAttribute(typeof(PbmNonExistentHubs), Action="urn:pbm/6.7.1", Name="PbmNonExistentHubsFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(InvalidArgument), Action="urn:pbm/6.7.1", Name="InvalidArgumentFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(PbmFault), Action="urn:pbm/6.7.1", Name="PbmFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:pbm/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.OperationContractAttribute(Action="urn:pbm/6.7.1", ReplyAction="*")]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        PbmProfileId PbmQueryDefaultRequirementProfile(ManagedObjectReference _this, PbmPlacementHub hub);
        
        // CODEGEN: Generating message contract since the operation PbmQueryDefaultRequirementProfile is neither RPC nor document
        // wrapped.
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:pbm/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginPbmQueryDefaultRequirementProfile(ManagedObjectReference _this, PbmPlacementHub hub, System.AsyncCallback callback, object asyncState);
        
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        PbmProfileId EndPbmQueryDefaultRequirementProfile(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation PbmResetDefaultRequirementProfile is neither RPC nor document
        // wrapped.
        [System.ServiceModel.OperationContractAttribute(Action="urn:pbm/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:pbm/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        void PbmResetDefaultRequirementProfile(ManagedObjectReference _this, PbmProfileId profile);
        
        // CODEGEN: Generating message contract since the operation PbmResetDefaultRequirementProfile is neither RPC nor document
        // wrapped.
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:pbm/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginPbmResetDefaultRequirementProfile(ManagedObjectReference _this, PbmProfileId profile, System.AsyncCallback callback, object asyncState);
        
        void EndPbmResetDefaultRequirementProfile(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation PbmAssignDefaultRequirementProfile is neither RPC nor document
        // wrapped.
        [System.ServiceModel.FaultContractAttribute(typeof(PbmNonExistentHubs), Action="urn:pbm/6.7.1", Name="PbmNonExistentHubsFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(PbmFault), Action="urn:pbm/6.7.1", Name="PbmFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(InvalidArgument), Action="urn:pbm/6.7.1", Name="InvalidArgumentFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(PbmLegacyHubsNotSupported), Action="urn:pbm/6.7.1", Name="PbmLegacyHubsNotSupportedFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:pbm/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.OperationContractAttribute(Action="urn:pbm/6.7.1", ReplyAction="*")]
        PbmAssignDefaultRequirementProfileResponse PbmAssignDefaultRequirementProfile(PbmAssignDefaultRequirementProfileRequest request);
        
        // CODEGEN: Generating message contract since the operation PbmAssignDefaultRequirementProfile is neither RPC nor document
        // wrapped.
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:pbm/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginPbmAssignDefaultRequirementProfile(PbmAssignDefaultRequirementProfileRequest request, System.AsyncCallback callback, object asyncState);
        
        PbmAssignDefaultRequirementProfileResponse EndPbmAssignDefaultRequirementProfile(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation PbmFindApplicableDefaultProfile is neither RPC nor document
        // wrapped.
        [System.ServiceModel.FaultContractAttribute(typeof(PbmNonExistentHubs), Action="urn:pbm/6.7.1", Name="PbmNonExistentHubsFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(PbmLegacyHubsNotSupported), Action="urn:pbm/6.7.1", Name="PbmLegacyHubsNotSupportedFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(InvalidArgument), Action="urn:pbm/6.7.1", Name="InvalidArgumentFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(PbmFault), Action="urn:pbm/6.7.1", Name="PbmFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:pbm/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.OperationContractAttribute(Action="urn:pbm/6.7.1", ReplyAction="*")]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        PbmFindApplicableDefaultProfileResponse PbmFindApplicableDefaultProfile(PbmFindApplicableDefaultProfileRequest request);
        
        // CODEGEN: Generating message contract since the operation PbmFindApplicableDefaultProfile is neither RPC nor document
        // wrapped.
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:pbm/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginPbmFindApplicableDefaultProfile(PbmFindApplicableDefaultProfileRequest request, System.AsyncCallback callback, object asyncState);
        
        PbmFindApplicableDefaultProfileResponse EndPbmFindApplicableDefaultProfile(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation PbmQueryDefaultRequirementProfiles is neither RPC nor document
        // wrapped.
        [System.ServiceModel.FaultContractAttribute(typeof(PbmNonExistentHubs), Action="urn:pbm/6.7.1", Name="PbmNonExistentHubsFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(InvalidArgument), Action="urn:pbm/6.7.1", Name="InvalidArgumentFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(PbmFault), Action="urn:pbm/6.7.1", Name="PbmFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:pbm/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.OperationContractAttribute(Action="urn:pbm/6.7.1", ReplyAction="*")]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        PbmQueryDefaultRequirementProfilesResponse PbmQueryDefaultRequirementProfiles(PbmQueryDefaultRequirementProfilesRequest request);
        
        // CODEGEN: Generating message contract since the operation PbmQueryDefaultRequirementProfiles is neither RPC nor document
        // wrapped.
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:pbm/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginPbmQueryDefaultRequirementProfiles(PbmQueryDefaultRequirementProfilesRequest request, System.AsyncCallback callback, object asyncState);
        
        PbmQueryDefaultRequirementProfilesResponse EndPbmQueryDefaultRequirementProfiles(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation PbmResetVSanDefaultProfile is neither RPC nor document wrapped.
        [System.ServiceModel.OperationContractAttribute(Action="urn:pbm/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:pbm/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        void PbmResetVSanDefaultProfile(ManagedObjectReference _this);
        
        // CODEGEN: Generating message contract since the operation PbmResetVSanDefaultProfile is neither RPC nor document wrapped.
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:pbm/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginPbmResetVSanDefaultProfile(ManagedObjectReference _this, System.AsyncCallback callback, object asyncState);
        
        void EndPbmResetVSanDefaultProfile(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation PbmQuerySpaceStatsForStorageContainer is neither RPC nor document
        // wrapped.
        [System.ServiceModel.OperationContractAttribute(Action="urn:pbm/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:pbm/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.FaultContractAttribute(typeof(InvalidArgument), Action="urn:pbm/6.7.1", Name="InvalidArgumentFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(PbmFault), Action="urn:pbm/6.7.1", Name="PbmFaultFault")]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        PbmQuerySpaceStatsForStorageContainerResponse PbmQuerySpaceStatsForStorageContainer(PbmQuerySpaceStatsForStorageContainerRequest request);
        
        // CODEGEN: Generating message contract since the operation PbmQuerySpaceStatsForStorageContainer is neither RPC nor document
        // wrapped.
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:pbm/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginPbmQuerySpaceStatsForStorageContainer(PbmQuerySpaceStatsForStorageContainerRequest request, System.AsyncCallback callback, object asyncState);
        
        PbmQuerySpaceStatsForStorageContainerResponse EndPbmQuerySpaceStatsForStorageContainer(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation PbmQueryAssociatedEntities is neither RPC nor document wrapped.
        [System.ServiceModel.OperationContractAttribute(Action="urn:pbm/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:pbm/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.FaultContractAttribute(typeof(PbmFault), Action="urn:pbm/6.7.1", Name="PbmFaultFault")]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        PbmQueryAssociatedEntitiesResponse PbmQueryAssociatedEntities(PbmQueryAssociatedEntitiesRequest request);
        
        // CODEGEN: Generating message contract since the operation PbmQueryAssociatedEntities is neither RPC nor document wrapped.
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:pbm/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginPbmQueryAssociatedEntities(PbmQueryAssociatedEntitiesRequest request, System.AsyncCallback callback, object asyncState);
        
        PbmQueryAssociatedEntitiesResponse EndPbmQueryAssociatedEntities(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation PbmQueryReplicationGroups is neither RPC nor document wrapped.
        [System.ServiceModel.OperationContractAttribute(Action="urn:pbm/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(PbmFault), Action="urn:pbm/6.7.1", Name="PbmFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:pbm/6.7.1", Name="RuntimeFaultFault")]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        PbmQueryReplicationGroupsResponse PbmQueryReplicationGroups(PbmQueryReplicationGroupsRequest request);
        
        // CODEGEN: Generating message contract since the operation PbmQueryReplicationGroups is neither RPC nor document wrapped.
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:pbm/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginPbmQueryReplicationGroups(PbmQueryReplicationGroupsRequest request, System.AsyncCallback callback, object asyncState);
        
        PbmQueryReplicationGroupsResponse EndPbmQueryReplicationGroups(System.IAsyncResult result);
    }
}
