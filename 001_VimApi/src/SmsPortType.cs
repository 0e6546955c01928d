namespace VimApi {
    using System.Xml.Serialization;
    using System;

    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="urn:sms", ConfigurationName="VimApi.SmsPortType")]
    [System.Xml.Serialization.XmlSerializerAssemblyAttribute()]
        
    public interface SmsPortType {
        
        // CODEGEN: Generating message contract since the operation QueryStorageManager is not RPC, Document, Wrapped==true
        [System.ServiceModel.OperationContractAttribute(Action="urn:sms/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:sms/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        ManagedObjectReference QueryStorageManager([System.ServiceModel.MessageParameterAttribute(Name="_this")] ManagedObjectReference _this);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:sms/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginQueryStorageManager(ManagedObjectReference _this, System.AsyncCallback callback, object asyncState);
        
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        ManagedObjectReference EndQueryStorageManager(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation QuerySessionManager is not RPC, Document, Wrapped==true
        [System.ServiceModel.OperationContractAttribute(Action="urn:sms/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:sms/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        ManagedObjectReference QuerySessionManager([System.ServiceModel.MessageParameterAttribute(Name="_this")] ManagedObjectReference _this);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:sms/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginQuerySessionManager(ManagedObjectReference _this, System.AsyncCallback callback, object asyncState);
        
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        ManagedObjectReference EndQuerySessionManager(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation QueryAboutInfo is not RPC, Document, Wrapped==true
        [System.ServiceModel.OperationContractAttribute(Action="urn:sms/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:sms/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        SmsAboutInfo QueryAboutInfo([System.ServiceModel.MessageParameterAttribute(Name="_this")] ManagedObjectReference _this);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:sms/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginQueryAboutInfo(ManagedObjectReference _this, System.AsyncCallback callback, object asyncState);
        
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        SmsAboutInfo EndQueryAboutInfo(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the wrapper namespace (urn:sms) of message RegisterProvider_TaskRequest does not match the default value (urn:sms/6.7.1)
        [System.ServiceModel.OperationContractAttribute(Action="urn:sms/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(ProviderRegistrationFault), Action="urn:sms/6.7.1", Name="ProviderRegistrationFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(AlreadyExists), Action="urn:sms/6.7.1", Name="AlreadyExistsFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:sms/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        ManagedObjectReference RegisterProvider_Task([System.ServiceModel.MessageParameterAttribute(Name="_this")] ManagedObjectReference _this, SmsProviderSpec providerSpec);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:sms/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginRegisterProvider_Task(ManagedObjectReference _this, SmsProviderSpec providerSpec, System.AsyncCallback callback, object asyncState);
        
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        ManagedObjectReference EndRegisterProvider_Task(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the wrapper namespace (urn:sms) of message UnregisterProvider_TaskRequest does not match the default value (urn:sms/6.7.1)
        [System.ServiceModel.OperationContractAttribute(Action="urn:sms/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:sms/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(ProviderUnregistrationFault), Action="urn:sms/6.7.1", Name="ProviderUnregistrationFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(NotFound), Action="urn:sms/6.7.1", Name="NotFoundFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        ManagedObjectReference UnregisterProvider_Task([System.ServiceModel.MessageParameterAttribute(Name="_this")] ManagedObjectReference _this, string providerId);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:sms/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginUnregisterProvider_Task(ManagedObjectReference _this, string providerId, System.AsyncCallback callback, object asyncState);
        
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        ManagedObjectReference EndUnregisterProvider_Task(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the wrapper namespace (urn:sms) of message QueryProviderRequest does not match the default value (urn:sms/6.7.1)
        [System.ServiceModel.OperationContractAttribute(Action="urn:sms/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:sms/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(QueryExecutionFault), Action="urn:sms/6.7.1", Name="QueryExecutionFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        QueryProviderResponse QueryProvider(QueryProviderRequest request);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:sms/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginQueryProvider(QueryProviderRequest request, System.AsyncCallback callback, object asyncState);
        
        QueryProviderResponse EndQueryProvider(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the wrapper namespace (urn:sms) of message QueryArrayRequest does not match the default value (urn:sms/6.7.1)
        [System.ServiceModel.OperationContractAttribute(Action="urn:sms/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(NotFound), Action="urn:sms/6.7.1", Name="NotFoundFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:sms/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(QueryExecutionFault), Action="urn:sms/6.7.1", Name="QueryExecutionFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        QueryArrayResponse QueryArray(QueryArrayRequest request);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:sms/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginQueryArray(QueryArrayRequest request, System.AsyncCallback callback, object asyncState);
        
        QueryArrayResponse EndQueryArray(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the wrapper namespace (urn:sms) of message QueryProcessorAssociatedWithArrayRequest does not match the default value (urn:sms/6.7.1)
        [System.ServiceModel.OperationContractAttribute(Action="urn:sms/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:sms/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(QueryExecutionFault), Action="urn:sms/6.7.1", Name="QueryExecutionFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(NotFound), Action="urn:sms/6.7.1", Name="NotFoundFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        QueryProcessorAssociatedWithArrayResponse QueryProcessorAssociatedWithArray(QueryProcessorAssociatedWithArrayRequest request);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:sms/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginQueryProcessorAssociatedWithArray(QueryProcessorAssociatedWithArrayRequest request, System.AsyncCallback callback, object asyncState);
        
        QueryProcessorAssociatedWithArrayResponse EndQueryProcessorAssociatedWithArray(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the wrapper namespace (urn:sms) of message QueryPortAssociatedWithArrayRequest does not match the default value (urn:sms/6.7.1)
        [System.ServiceModel.OperationContractAttribute(Action="urn:sms/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(NotFound), Action="urn:sms/6.7.1", Name="NotFoundFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:sms/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(QueryExecutionFault), Action="urn:sms/6.7.1", Name="QueryExecutionFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        QueryPortAssociatedWithArrayResponse QueryPortAssociatedWithArray(QueryPortAssociatedWithArrayRequest request);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:sms/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginQueryPortAssociatedWithArray(QueryPortAssociatedWithArrayRequest request, System.AsyncCallback callback, object asyncState);
        
        QueryPortAssociatedWithArrayResponse EndQueryPortAssociatedWithArray(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation QueryPortAssociatedWithLun is not RPC, Document, Wrapped==true
        [System.ServiceModel.OperationContractAttribute(Action="urn:sms/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(NotFound), Action="urn:sms/6.7.1", Name="NotFoundFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:sms/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(QueryExecutionFault), Action="urn:sms/6.7.1", Name="QueryExecutionFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        StoragePort QueryPortAssociatedWithLun([System.ServiceModel.MessageParameterAttribute(Name="_this")] ManagedObjectReference _this, string scsi3Id, string arrayId);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:sms/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginQueryPortAssociatedWithLun(ManagedObjectReference _this, string scsi3Id, string arrayId, System.AsyncCallback callback, object asyncState);
        
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        StoragePort EndQueryPortAssociatedWithLun(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the wrapper namespace (urn:sms) of message QueryLunAssociatedWithPortRequest does not match the default value (urn:sms/6.7.1)
        [System.ServiceModel.OperationContractAttribute(Action="urn:sms/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:sms/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(NotFound), Action="urn:sms/6.7.1", Name="NotFoundFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(QueryExecutionFault), Action="urn:sms/6.7.1", Name="QueryExecutionFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        QueryLunAssociatedWithPortResponse QueryLunAssociatedWithPort(QueryLunAssociatedWithPortRequest request);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:sms/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginQueryLunAssociatedWithPort(QueryLunAssociatedWithPortRequest request, System.AsyncCallback callback, object asyncState);
        
        QueryLunAssociatedWithPortResponse EndQueryLunAssociatedWithPort(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation QueryArrayAssociatedWithLun is not RPC, Document, Wrapped==true
        [System.ServiceModel.OperationContractAttribute(Action="urn:sms/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:sms/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(NotFound), Action="urn:sms/6.7.1", Name="NotFoundFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(QueryExecutionFault), Action="urn:sms/6.7.1", Name="QueryExecutionFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        StorageArray QueryArrayAssociatedWithLun([System.ServiceModel.MessageParameterAttribute(Name="_this")] ManagedObjectReference _this, string canonicalName);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:sms/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginQueryArrayAssociatedWithLun(ManagedObjectReference _this, string canonicalName, System.AsyncCallback callback, object asyncState);
        
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        StorageArray EndQueryArrayAssociatedWithLun(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the wrapper namespace (urn:sms) of message QueryPortAssociatedWithProcessorRequest does not match the default value (urn:sms/6.7.1)
        [System.ServiceModel.OperationContractAttribute(Action="urn:sms/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(NotFound), Action="urn:sms/6.7.1", Name="NotFoundFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(QueryExecutionFault), Action="urn:sms/6.7.1", Name="QueryExecutionFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:sms/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        QueryPortAssociatedWithProcessorResponse QueryPortAssociatedWithProcessor(QueryPortAssociatedWithProcessorRequest request);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:sms/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginQueryPortAssociatedWithProcessor(QueryPortAssociatedWithProcessorRequest request, System.AsyncCallback callback, object asyncState);
        
        QueryPortAssociatedWithProcessorResponse EndQueryPortAssociatedWithProcessor(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the wrapper namespace (urn:sms) of message QueryLunAssociatedWithArrayRequest does not match the default value (urn:sms/6.7.1)
        [System.ServiceModel.OperationContractAttribute(Action="urn:sms/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:sms/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(QueryExecutionFault), Action="urn:sms/6.7.1", Name="QueryExecutionFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(NotFound), Action="urn:sms/6.7.1", Name="NotFoundFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        QueryLunAssociatedWithArrayResponse QueryLunAssociatedWithArray(QueryLunAssociatedWithArrayRequest request);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:sms/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginQueryLunAssociatedWithArray(QueryLunAssociatedWithArrayRequest request, System.AsyncCallback callback, object asyncState);
        
        QueryLunAssociatedWithArrayResponse EndQueryLunAssociatedWithArray(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the wrapper namespace (urn:sms) of message QueryFileSystemAssociatedWithArrayRequest does not match the default value (urn:sms/6.7.1)
        [System.ServiceModel.OperationContractAttribute(Action="urn:sms/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(NotFound), Action="urn:sms/6.7.1", Name="NotFoundFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:sms/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(QueryExecutionFault), Action="urn:sms/6.7.1", Name="QueryExecutionFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        QueryFileSystemAssociatedWithArrayResponse QueryFileSystemAssociatedWithArray(QueryFileSystemAssociatedWithArrayRequest request);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:sms/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginQueryFileSystemAssociatedWithArray(QueryFileSystemAssociatedWithArrayRequest request, System.AsyncCallback callback, object asyncState);
        
        QueryFileSystemAssociatedWithArrayResponse EndQueryFileSystemAssociatedWithArray(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation QueryDatastoreCapability is not RPC, Document, Wrapped==true
        [System.ServiceModel.OperationContractAttribute(Action="urn:sms/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(NotFound), Action="urn:sms/6.7.1", Name="NotFoundFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:sms/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(QueryExecutionFault), Action="urn:sms/6.7.1", Name="QueryExecutionFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        StorageCapability QueryDatastoreCapability([System.ServiceModel.MessageParameterAttribute(Name="_this")] ManagedObjectReference _this, ManagedObjectReference datastore);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:sms/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginQueryDatastoreCapability(ManagedObjectReference _this, ManagedObjectReference datastore, System.AsyncCallback callback, object asyncState);
        
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        StorageCapability EndQueryDatastoreCapability(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the wrapper namespace (urn:sms) of message QueryHostAssociatedWithLunRequest does not match the default value (urn:sms/6.7.1)
        [System.ServiceModel.OperationContractAttribute(Action="urn:sms/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(NotFound), Action="urn:sms/6.7.1", Name="NotFoundFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:sms/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(QueryExecutionFault), Action="urn:sms/6.7.1", Name="QueryExecutionFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        QueryHostAssociatedWithLunResponse QueryHostAssociatedWithLun(QueryHostAssociatedWithLunRequest request);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:sms/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginQueryHostAssociatedWithLun(QueryHostAssociatedWithLunRequest request, System.AsyncCallback callback, object asyncState);
        
        QueryHostAssociatedWithLunResponse EndQueryHostAssociatedWithLun(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation QueryVmfsDatastoreAssociatedWithLun is not RPC, Document, Wrapped==true
        [System.ServiceModel.OperationContractAttribute(Action="urn:sms/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(NotFound), Action="urn:sms/6.7.1", Name="NotFoundFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(QueryExecutionFault), Action="urn:sms/6.7.1", Name="QueryExecutionFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:sms/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        ManagedObjectReference QueryVmfsDatastoreAssociatedWithLun([System.ServiceModel.MessageParameterAttribute(Name="_this")] ManagedObjectReference _this, string scsi3Id, string arrayId);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:sms/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginQueryVmfsDatastoreAssociatedWithLun(ManagedObjectReference _this, string scsi3Id, string arrayId, System.AsyncCallback callback, object asyncState);
        
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        ManagedObjectReference EndQueryVmfsDatastoreAssociatedWithLun(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation QueryNfsDatastoreAssociatedWithFileSystem is not RPC, Document, Wrapped==true
        [System.ServiceModel.OperationContractAttribute(Action="urn:sms/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(NotFound), Action="urn:sms/6.7.1", Name="NotFoundFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(QueryExecutionFault), Action="urn:sms/6.7.1", Name="QueryExecutionFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:sms/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        ManagedObjectReference QueryNfsDatastoreAssociatedWithFileSystem([System.ServiceModel.MessageParameterAttribute(Name="_this")] ManagedObjectReference _this, string fileSystemId, string arrayId);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:sms/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginQueryNfsDatastoreAssociatedWithFileSystem(ManagedObjectReference _this, string fileSystemId, string arrayId, System.AsyncCallback callback, object asyncState);
        
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        ManagedObjectReference EndQueryNfsDatastoreAssociatedWithFileSystem(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation QueryDrsMigrationCapabilityForPerformance is not RPC, Document, Wrapped==true
        [System.ServiceModel.OperationContractAttribute(Action="urn:sms/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:sms/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(NotFound), Action="urn:sms/6.7.1", Name="NotFoundFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(QueryExecutionFault), Action="urn:sms/6.7.1", Name="QueryExecutionFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        bool QueryDrsMigrationCapabilityForPerformance([System.ServiceModel.MessageParameterAttribute(Name="_this")] ManagedObjectReference _this, ManagedObjectReference srcDatastore, ManagedObjectReference dstDatastore);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:sms/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginQueryDrsMigrationCapabilityForPerformance(ManagedObjectReference _this, ManagedObjectReference srcDatastore, ManagedObjectReference dstDatastore, System.AsyncCallback callback, object asyncState);
        
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        bool EndQueryDrsMigrationCapabilityForPerformance(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the wrapper namespace (urn:sms) of message QueryDrsMigrationCapabilityForPerformanceExRequest does not match the default value (urn:sms/6.7.1)
        [System.ServiceModel.OperationContractAttribute(Action="urn:sms/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(NotFound), Action="urn:sms/6.7.1", Name="NotFoundFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:sms/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(QueryExecutionFault), Action="urn:sms/6.7.1", Name="QueryExecutionFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        QueryDrsMigrationCapabilityForPerformanceExResponse QueryDrsMigrationCapabilityForPerformanceEx(QueryDrsMigrationCapabilityForPerformanceExRequest request);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:sms/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginQueryDrsMigrationCapabilityForPerformanceEx(QueryDrsMigrationCapabilityForPerformanceExRequest request, System.AsyncCallback callback, object asyncState);
        
        QueryDrsMigrationCapabilityForPerformanceExResponse EndQueryDrsMigrationCapabilityForPerformanceEx(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the wrapper namespace (urn:sms) of message QueryStorageContainerRequest does not match the default value (urn:sms/6.7.1)
        [System.ServiceModel.OperationContractAttribute(Action="urn:sms/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(NotFound), Action="urn:sms/6.7.1", Name="NotFoundFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:sms/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(QueryExecutionFault), Action="urn:sms/6.7.1", Name="QueryExecutionFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        StorageContainerResult QueryStorageContainer(ManagedObjectReference _this, StorageContainerSpec containerSpec);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:sms/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginQueryStorageContainer(ManagedObjectReference _this, StorageContainerSpec containerSpec, System.AsyncCallback callback, object asyncState);
        
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        StorageContainerResult EndQueryStorageContainer(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the wrapper name (QueryAssociatedBackingStoragePoolRequest) of message QueryAssociatedBackingStoragePoolRequest does not match the default value (QueryAssociatedBackingStoragePool)
        [System.ServiceModel.OperationContractAttribute(Action="urn:sms/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(NotFound), Action="urn:sms/6.7.1", Name="NotFoundFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:sms/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(QueryExecutionFault), Action="urn:sms/6.7.1", Name="QueryExecutionFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        QueryAssociatedBackingStoragePoolResponse QueryAssociatedBackingStoragePool(QueryAssociatedBackingStoragePoolRequest request);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:sms/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginQueryAssociatedBackingStoragePool(QueryAssociatedBackingStoragePoolRequest request, System.AsyncCallback callback, object asyncState);
        
        QueryAssociatedBackingStoragePoolResponse EndQueryAssociatedBackingStoragePool(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the wrapper namespace (urn:sms) of message QueryDatastoreBackingPoolMappingRequest does not match the default value (urn:sms/6.7.1)
        [System.ServiceModel.OperationContractAttribute(Action="urn:sms/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:sms/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(QueryExecutionFault), Action="urn:sms/6.7.1", Name="QueryExecutionFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(NotFound), Action="urn:sms/6.7.1", Name="NotFoundFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        QueryDatastoreBackingPoolMappingResponse QueryDatastoreBackingPoolMapping(QueryDatastoreBackingPoolMappingRequest request);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:sms/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginQueryDatastoreBackingPoolMapping(QueryDatastoreBackingPoolMappingRequest request, System.AsyncCallback callback, object asyncState);
        
        QueryDatastoreBackingPoolMappingResponse EndQueryDatastoreBackingPoolMapping(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation SmsRefreshCACertificatesAndCRLs_Task is not RPC, Document, Wrapped==true
        [System.ServiceModel.OperationContractAttribute(Action="urn:sms/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(CertificateRefreshFailed), Action="urn:sms/6.7.1", Name="CertificateRefreshFailedFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(NotFound), Action="urn:sms/6.7.1", Name="NotFoundFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:sms/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        SmsRefreshCACertificatesAndCRLs_TaskResponse SmsRefreshCACertificatesAndCRLs_Task(SmsRefreshCACertificatesAndCRLs_TaskRequest request);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:sms/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginSmsRefreshCACertificatesAndCRLs_Task(SmsRefreshCACertificatesAndCRLs_TaskRequest request, System.AsyncCallback callback, object asyncState);
        
        SmsRefreshCACertificatesAndCRLs_TaskResponse EndSmsRefreshCACertificatesAndCRLs_Task(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation QueryFaultDomain is not RPC, Document, Wrapped==true
        [System.ServiceModel.OperationContractAttribute(Action="urn:sms/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(QueryExecutionFault), Action="urn:sms/6.7.1", Name="QueryExecutionFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:sms/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(NotFound), Action="urn:sms/6.7.1", Name="NotFoundFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        QueryFaultDomainResponse QueryFaultDomain(QueryFaultDomainRequest request);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:sms/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginQueryFaultDomain(QueryFaultDomainRequest request, System.AsyncCallback callback, object asyncState);
        
        QueryFaultDomainResponse EndQueryFaultDomain(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the wrapper namespace (urn:sms) of message QueryReplicationGroupInfoRequest does not match the default value (urn:sms/6.7.1)
        [System.ServiceModel.OperationContractAttribute(Action="urn:sms/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:sms/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(QueryExecutionFault), Action="urn:sms/6.7.1", Name="QueryExecutionFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        QueryReplicationGroupInfoResponse QueryReplicationGroupInfo(QueryReplicationGroupInfoRequest request);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:sms/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginQueryReplicationGroupInfo(QueryReplicationGroupInfoRequest request, System.AsyncCallback callback, object asyncState);
        
        QueryReplicationGroupInfoResponse EndQueryReplicationGroupInfo(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation QuerySmsTaskResult is not RPC, Document, Wrapped==true
        [System.ServiceModel.OperationContractAttribute(Action="urn:sms/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:sms/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        object QuerySmsTaskResult([System.ServiceModel.MessageParameterAttribute(Name="_this")] ManagedObjectReference _this);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:sms/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginQuerySmsTaskResult(ManagedObjectReference _this, System.AsyncCallback callback, object asyncState);
        
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        object EndQuerySmsTaskResult(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation QuerySmsTaskInfo is not RPC, Document, Wrapped==true
        [System.ServiceModel.OperationContractAttribute(Action="urn:sms/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:sms/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        SmsTaskInfo QuerySmsTaskInfo([System.ServiceModel.MessageParameterAttribute(Name="_this")] ManagedObjectReference _this);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:sms/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginQuerySmsTaskInfo(ManagedObjectReference _this, System.AsyncCallback callback, object asyncState);
        
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        SmsTaskInfo EndQuerySmsTaskInfo(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation QueryProviderInfo is not RPC, Document, Wrapped==true
        [System.ServiceModel.OperationContractAttribute(Action="urn:sms/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:sms/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        SmsProviderInfo QueryProviderInfo([System.ServiceModel.MessageParameterAttribute(Name="_this")] ManagedObjectReference _this);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:sms/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginQueryProviderInfo(ManagedObjectReference _this, System.AsyncCallback callback, object asyncState);
        
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        SmsProviderInfo EndQueryProviderInfo(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation VasaProviderSync_Task is not RPC, Document, Wrapped==true
        [System.ServiceModel.OperationContractAttribute(Action="urn:sms/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(ProviderSyncFailed), Action="urn:sms/6.7.1", Name="ProviderSyncFailedFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:sms/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        ManagedObjectReference VasaProviderSync_Task([System.ServiceModel.MessageParameterAttribute(Name="_this")] ManagedObjectReference _this, string arrayId);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:sms/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginVasaProviderSync_Task(ManagedObjectReference _this, string arrayId, System.AsyncCallback callback, object asyncState);
        
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        ManagedObjectReference EndVasaProviderSync_Task(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation VasaProviderRefreshCertificate_Task is not RPC, Document, Wrapped==true
        [System.ServiceModel.OperationContractAttribute(Action="urn:sms/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:sms/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(CertificateRefreshFailed), Action="urn:sms/6.7.1", Name="CertificateRefreshFailedFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        ManagedObjectReference VasaProviderRefreshCertificate_Task([System.ServiceModel.MessageParameterAttribute(Name="_this")] ManagedObjectReference _this);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:sms/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginVasaProviderRefreshCertificate_Task(ManagedObjectReference _this, System.AsyncCallback callback, object asyncState);
        
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        ManagedObjectReference EndVasaProviderRefreshCertificate_Task(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation VasaProviderRevokeCertificate_Task is not RPC, Document, Wrapped==true
        [System.ServiceModel.OperationContractAttribute(Action="urn:sms/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(CertificateRevocationFailed), Action="urn:sms/6.7.1", Name="CertificateRevocationFailedFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:sms/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        ManagedObjectReference VasaProviderRevokeCertificate_Task([System.ServiceModel.MessageParameterAttribute(Name="_this")] ManagedObjectReference _this);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:sms/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginVasaProviderRevokeCertificate_Task(ManagedObjectReference _this, System.AsyncCallback callback, object asyncState);
        
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        ManagedObjectReference EndVasaProviderRevokeCertificate_Task(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation VasaProviderReconnect_Task is not RPC, Document, Wrapped==true
        [System.ServiceModel.OperationContractAttribute(Action="urn:sms/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(InvalidCertificate), Action="urn:sms/6.7.1", Name="InvalidCertificateFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(ProviderConnectionFailed), Action="urn:sms/6.7.1", Name="ProviderConnectionFailedFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:sms/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        ManagedObjectReference VasaProviderReconnect_Task([System.ServiceModel.MessageParameterAttribute(Name="_this")] ManagedObjectReference _this);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:sms/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginVasaProviderReconnect_Task(ManagedObjectReference _this, System.AsyncCallback callback, object asyncState);
        
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        ManagedObjectReference EndVasaProviderReconnect_Task(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the wrapper namespace (urn:sms) of message QueryReplicationPeerRequest does not match the default value (urn:sms/6.7.1)
        [System.ServiceModel.OperationContractAttribute(Action="urn:sms/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(QueryExecutionFault), Action="urn:sms/6.7.1", Name="QueryExecutionFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:sms/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(InactiveProvider), Action="urn:sms/6.7.1", Name="InactiveProviderFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(ProviderBusy), Action="urn:sms/6.7.1", Name="ProviderBusyFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(ProviderUnavailable), Action="urn:sms/6.7.1", Name="ProviderUnavailableFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        QueryReplicationPeerResponse QueryReplicationPeer(QueryReplicationPeerRequest request);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:sms/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginQueryReplicationPeer(QueryReplicationPeerRequest request, System.AsyncCallback callback, object asyncState);
        
        QueryReplicationPeerResponse EndQueryReplicationPeer(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the wrapper namespace (urn:sms) of message QueryReplicationGroupRequest does not match the default value (urn:sms/6.7.1)
        [System.ServiceModel.OperationContractAttribute(Action="urn:sms/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(QueryExecutionFault), Action="urn:sms/6.7.1", Name="QueryExecutionFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(ProviderUnavailable), Action="urn:sms/6.7.1", Name="ProviderUnavailableFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(ProviderBusy), Action="urn:sms/6.7.1", Name="ProviderBusyFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(InactiveProvider), Action="urn:sms/6.7.1", Name="InactiveProviderFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:sms/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        QueryReplicationGroupResponse QueryReplicationGroup(QueryReplicationGroupRequest request);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:sms/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginQueryReplicationGroup(QueryReplicationGroupRequest request, System.AsyncCallback callback, object asyncState);
        
        QueryReplicationGroupResponse EndQueryReplicationGroup(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the wrapper namespace (urn:sms) of message QueryPointInTimeReplicaRequest does not match the default value (urn:sms/6.7.1)
        [System.ServiceModel.OperationContractAttribute(Action="urn:sms/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(ProviderUnavailable), Action="urn:sms/6.7.1", Name="ProviderUnavailableFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(InactiveProvider), Action="urn:sms/6.7.1", Name="InactiveProviderFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(QueryExecutionFault), Action="urn:sms/6.7.1", Name="QueryExecutionFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:sms/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(ProviderBusy), Action="urn:sms/6.7.1", Name="ProviderBusyFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        QueryPointInTimeReplicaResponse QueryPointInTimeReplica(QueryPointInTimeReplicaRequest request);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:sms/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginQueryPointInTimeReplica(QueryPointInTimeReplicaRequest request, System.AsyncCallback callback, object asyncState);
        
        QueryPointInTimeReplicaResponse EndQueryPointInTimeReplica(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation TestFailoverReplicationGroupStart_Task is not RPC, Document, Wrapped==true
        [System.ServiceModel.OperationContractAttribute(Action="urn:sms/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:sms/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(ProviderBusy), Action="urn:sms/6.7.1", Name="ProviderBusyFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(TooMany), Action="urn:sms/6.7.1", Name="TooManyFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(InactiveProvider), Action="urn:sms/6.7.1", Name="InactiveProviderFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(ProviderOutOfResource), Action="urn:sms/6.7.1", Name="ProviderOutOfResourceFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(SmsReplicationFault), Action="urn:sms/6.7.1", Name="SmsReplicationFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(ProviderUnavailable), Action="urn:sms/6.7.1", Name="ProviderUnavailableFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        ManagedObjectReference TestFailoverReplicationGroupStart_Task([System.ServiceModel.MessageParameterAttribute(Name="_this")] ManagedObjectReference _this, TestFailoverParam testFailoverParam);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:sms/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginTestFailoverReplicationGroupStart_Task(ManagedObjectReference _this, TestFailoverParam testFailoverParam, System.AsyncCallback callback, object asyncState);
        
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        ManagedObjectReference EndTestFailoverReplicationGroupStart_Task(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation TestFailoverReplicationGroupStop_Task is not RPC, Document, Wrapped==true
        [System.ServiceModel.OperationContractAttribute(Action="urn:sms/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(SmsReplicationFault), Action="urn:sms/6.7.1", Name="SmsReplicationFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(ProviderUnavailable), Action="urn:sms/6.7.1", Name="ProviderUnavailableFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(TooMany), Action="urn:sms/6.7.1", Name="TooManyFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(ProviderBusy), Action="urn:sms/6.7.1", Name="ProviderBusyFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:sms/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(ProviderOutOfResource), Action="urn:sms/6.7.1", Name="ProviderOutOfResourceFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(InactiveProvider), Action="urn:sms/6.7.1", Name="InactiveProviderFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(NotSupportedByProvider), Action="urn:sms/6.7.1", Name="NotSupportedByProviderFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        TestFailoverReplicationGroupStop_TaskResponse TestFailoverReplicationGroupStop_Task(TestFailoverReplicationGroupStop_TaskRequest request);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:sms/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginTestFailoverReplicationGroupStop_Task(TestFailoverReplicationGroupStop_TaskRequest request, System.AsyncCallback callback, object asyncState);
        
        TestFailoverReplicationGroupStop_TaskResponse EndTestFailoverReplicationGroupStop_Task(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation PromoteReplicationGroup_Task is not RPC, Document, Wrapped==true
        [System.ServiceModel.OperationContractAttribute(Action="urn:sms/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(ProviderUnavailable), Action="urn:sms/6.7.1", Name="ProviderUnavailableFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(ProviderOutOfResource), Action="urn:sms/6.7.1", Name="ProviderOutOfResourceFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(InactiveProvider), Action="urn:sms/6.7.1", Name="InactiveProviderFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(ProviderBusy), Action="urn:sms/6.7.1", Name="ProviderBusyFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:sms/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(SmsReplicationFault), Action="urn:sms/6.7.1", Name="SmsReplicationFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(TooMany), Action="urn:sms/6.7.1", Name="TooManyFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        ManagedObjectReference PromoteReplicationGroup_Task([System.ServiceModel.MessageParameterAttribute(Name="_this")] ManagedObjectReference _this, PromoteParam promoteParam);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:sms/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginPromoteReplicationGroup_Task(ManagedObjectReference _this, PromoteParam promoteParam, System.AsyncCallback callback, object asyncState);
        
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        ManagedObjectReference EndPromoteReplicationGroup_Task(System.IAsyncResult result);

        // CODEGEN: Generating message contract since the wrapper namespace (urn:sms) of message SyncReplicationGroup_TaskRequest does not match the default value (urn:sms/6.7.1)
        [System.ServiceModel.OperationContractAttribute(Action="urn:sms/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(ProviderUnavailable), Action="urn:sms/6.7.1", Name="ProviderUnavailableFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(InactiveProvider), Action="urn:sms/6.7.1", Name="InactiveProviderFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(ProviderOutOfResource), Action="urn:sms/6.7.1", Name="ProviderOutOfResourceFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:sms/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(TooMany), Action="urn:sms/6.7.1", Name="TooManyFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(SmsReplicationFault), Action="urn:sms/6.7.1", Name="SmsReplicationFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(ProviderBusy), Action="urn:sms/6.7.1", Name="ProviderBusyFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        SyncReplicationGroup_TaskResponse SyncReplicationGroup_Task(SyncReplicationGroup_TaskRequest request);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:sms/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginSyncReplicationGroup_Task(SyncReplicationGroup_TaskRequest request, System.AsyncCallback callback, object asyncState);
        
        SyncReplicationGroup_TaskResponse EndSyncReplicationGroup_Task(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the wrapper namespace (urn:sms) of message PrepareFailoverReplicationGroup_TaskRequest does not match the default value (urn:sms/6.7.1)
        [System.ServiceModel.OperationContractAttribute(Action="urn:sms/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(ProviderOutOfResource), Action="urn:sms/6.7.1", Name="ProviderOutOfResourceFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(TooMany), Action="urn:sms/6.7.1", Name="TooManyFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(ProviderUnavailable), Action="urn:sms/6.7.1", Name="ProviderUnavailableFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(SmsReplicationFault), Action="urn:sms/6.7.1", Name="SmsReplicationFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:sms/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(InactiveProvider), Action="urn:sms/6.7.1", Name="InactiveProviderFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(ProviderBusy), Action="urn:sms/6.7.1", Name="ProviderBusyFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        PrepareFailoverReplicationGroup_TaskResponse PrepareFailoverReplicationGroup_Task(PrepareFailoverReplicationGroup_TaskRequest request);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:sms/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginPrepareFailoverReplicationGroup_Task(PrepareFailoverReplicationGroup_TaskRequest request, System.AsyncCallback callback, object asyncState);
        
        PrepareFailoverReplicationGroup_TaskResponse EndPrepareFailoverReplicationGroup_Task(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation FailoverReplicationGroup_Task is not RPC, Document, Wrapped==true
        [System.ServiceModel.OperationContractAttribute(Action="urn:sms/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(InactiveProvider), Action="urn:sms/6.7.1", Name="InactiveProviderFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(ProviderBusy), Action="urn:sms/6.7.1", Name="ProviderBusyFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:sms/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(TooMany), Action="urn:sms/6.7.1", Name="TooManyFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(ProviderUnavailable), Action="urn:sms/6.7.1", Name="ProviderUnavailableFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(ProviderOutOfResource), Action="urn:sms/6.7.1", Name="ProviderOutOfResourceFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(SmsReplicationFault), Action="urn:sms/6.7.1", Name="SmsReplicationFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        ManagedObjectReference FailoverReplicationGroup_Task([System.ServiceModel.MessageParameterAttribute(Name="_this")] ManagedObjectReference _this, FailoverParam failoverParam);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:sms/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginFailoverReplicationGroup_Task(ManagedObjectReference _this, FailoverParam failoverParam, System.AsyncCallback callback, object asyncState);
        
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        ManagedObjectReference EndFailoverReplicationGroup_Task(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the wrapper namespace (urn:sms) of message ReverseReplicateGroup_TaskRequest does not match the default value (urn:sms/6.7.1)
        [System.ServiceModel.OperationContractAttribute(Action="urn:sms/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(InactiveProvider), Action="urn:sms/6.7.1", Name="InactiveProviderFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(ProviderBusy), Action="urn:sms/6.7.1", Name="ProviderBusyFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(SmsReplicationFault), Action="urn:sms/6.7.1", Name="SmsReplicationFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(ProviderUnavailable), Action="urn:sms/6.7.1", Name="ProviderUnavailableFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:sms/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(TooMany), Action="urn:sms/6.7.1", Name="TooManyFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(ProviderOutOfResource), Action="urn:sms/6.7.1", Name="ProviderOutOfResourceFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        ReverseReplicateGroup_TaskResponse ReverseReplicateGroup_Task(ReverseReplicateGroup_TaskRequest request);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:sms/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginReverseReplicateGroup_Task(ReverseReplicateGroup_TaskRequest request, System.AsyncCallback callback, object asyncState);
        
        ReverseReplicateGroup_TaskResponse EndReverseReplicateGroup_Task(System.IAsyncResult result);
        
        // CODEGEN: Generating message contract since the operation QueryActiveAlarm is not RPC, Document, Wrapped==true
        [System.ServiceModel.OperationContractAttribute(Action="urn:sms/6.7.1", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(QueryExecutionFault), Action="urn:sms/6.7.1", Name="QueryExecutionFaultFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(InactiveProvider), Action="urn:sms/6.7.1", Name="InactiveProviderFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(ProviderBusy), Action="urn:sms/6.7.1", Name="ProviderBusyFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(NotFound), Action="urn:sms/6.7.1", Name="NotFoundFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(ProviderUnavailable), Action="urn:sms/6.7.1", Name="ProviderUnavailableFault")]
        [System.ServiceModel.FaultContractAttribute(typeof(RuntimeFault), Action="urn:sms/6.7.1", Name="RuntimeFaultFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        AlarmResult QueryActiveAlarm([System.ServiceModel.MessageParameterAttribute(Name="_this")] ManagedObjectReference _this, AlarmFilter alarmFilter);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="urn:sms/6.7.1", ReplyAction="*")]
        System.IAsyncResult BeginQueryActiveAlarm(ManagedObjectReference _this, AlarmFilter alarmFilter, System.AsyncCallback callback, object asyncState);
        
        [return: System.ServiceModel.MessageParameterAttribute(Name="returnval")]
        AlarmResult EndQueryActiveAlarm(System.IAsyncResult result);
    }
}
