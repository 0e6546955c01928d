// Stand-in: VMware's storage policy (PBM) and storage provider (SMS) data, fault and message types
// that VimApi's contracts name. Only the shapes the contracts need; the real types come from VMware.
namespace VimApi
{
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "urn:sms")]
    public partial class AlarmFilter
    {
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "urn:sms")]
    public partial class AlarmResult
    {
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "urn:sms")]
    public partial class AlreadyExists
    {
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "urn:sms")]
    public partial class CertificateRefreshFailed
    {
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "urn:sms")]
    public partial class CertificateRevocationFailed
    {
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "urn:sms")]
    public partial class FailoverParam
    {
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "urn:sms")]
    public partial class InactiveProvider
    {
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "urn:pbm")]
    public partial class InvalidArgument
    {
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "urn:sms")]
    public partial class InvalidCertificate
    {
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "urn:vim25")]
    public partial class ManagedObjectReference
    {
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "urn:sms")]
    public partial class NotFound
    {
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "urn:sms")]
    public partial class NotSupportedByProvider
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmAssignDefaultRequirementProfile", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmAssignDefaultRequirementProfileRequest
    {
        /// <summary>
        /// The request in this stub carries only the target object, while VMware's
        /// PbmAssignDefaultRequirementProfile request also carries the profile and the datastores
        /// it is assigned to.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "urn:pbm", Order = 0)]
        public ManagedObjectReference _this;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmAssignDefaultRequirementProfileResponse", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmAssignDefaultRequirementProfileResponse
    {
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "urn:pbm")]
    public partial class PbmCapabilityProfileCreateSpec
    {
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "urn:pbm")]
    public partial class PbmCapabilityProfileUpdateSpec
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmCheckCompatibility", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmCheckCompatibilityRequest
    {
        /// <summary>
        /// Only the target object is sent in this stub; VMware's PbmCheckCompatibility request also
        /// carries the placement hubs to search and the profile to check them against.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "urn:pbm", Order = 0)]
        public ManagedObjectReference _this;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmCheckCompatibilityResponse", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmCheckCompatibilityResponse
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmCheckCompatibilityWithSpec", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmCheckCompatibilityWithSpecRequest
    {
        /// <summary>
        /// Only the target object is sent in this stub; VMware's PbmCheckCompatibilityWithSpec
        /// request also carries the hubs to search and the profile spec to check them against.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "urn:pbm", Order = 0)]
        public ManagedObjectReference _this;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmCheckCompatibilityWithSpecResponse", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmCheckCompatibilityWithSpecResponse
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmCheckCompliance", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmCheckComplianceRequest
    {
        /// <summary>
        /// This stub sends only the target object; VMware's PbmCheckCompliance request also carries
        /// the entities to check and, optionally, the profile.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "urn:pbm", Order = 0)]
        public ManagedObjectReference _this;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmCheckComplianceResponse", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmCheckComplianceResponse
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmCheckRequirements", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmCheckRequirementsRequest
    {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "urn:pbm", Order = 0)]
        public ManagedObjectReference _this;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmCheckRequirementsResponse", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmCheckRequirementsResponse
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmCheckRollupCompliance", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmCheckRollupComplianceRequest
    {
        /// <summary>
        /// This stub sends only the target object; VMware's PbmCheckRollupCompliance request also
        /// carries the entities whose rollup compliance is checked.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "urn:pbm", Order = 0)]
        public ManagedObjectReference _this;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmCheckRollupComplianceResponse", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmCheckRollupComplianceResponse
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmDelete", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmDeleteRequest
    {
        /// <summary>
        /// This stub sends only the target object; VMware's PbmDelete request also carries the ids
        /// of the profiles to delete.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "urn:pbm", Order = 0)]
        public ManagedObjectReference _this;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmDeleteResponse", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmDeleteResponse
    {
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "urn:pbm")]
    public partial class PbmDuplicateName
    {
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "urn:pbm")]
    public partial class PbmFault
    {
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "urn:pbm")]
    public partial class PbmFaultProfileStorageFault
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmFetchCapabilityMetadata", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmFetchCapabilityMetadataRequest
    {
        /// <summary>
        /// This stub sends only the target object; VMware's PbmFetchCapabilityMetadata request also
        /// carries the resource type and, optionally, a vendor id.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "urn:pbm", Order = 0)]
        public ManagedObjectReference _this;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmFetchCapabilityMetadataResponse", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmFetchCapabilityMetadataResponse
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmFetchCapabilitySchema", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmFetchCapabilitySchemaRequest
    {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "urn:pbm", Order = 0)]
        public ManagedObjectReference _this;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmFetchCapabilitySchemaResponse", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmFetchCapabilitySchemaResponse
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmFetchComplianceResult", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmFetchComplianceResultRequest
    {
        /// <summary>
        /// This stub sends only the target object; VMware's PbmFetchComplianceResult request also
        /// carries the entities and, optionally, the profile.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "urn:pbm", Order = 0)]
        public ManagedObjectReference _this;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmFetchComplianceResultResponse", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmFetchComplianceResultResponse
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmFetchResourceType", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmFetchResourceTypeRequest
    {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "urn:pbm", Order = 0)]
        public ManagedObjectReference _this;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmFetchResourceTypeResponse", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmFetchResourceTypeResponse
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmFetchRollupComplianceResult", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmFetchRollupComplianceResultRequest
    {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "urn:pbm", Order = 0)]
        public ManagedObjectReference _this;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmFetchRollupComplianceResultResponse", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmFetchRollupComplianceResultResponse
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmFetchVendorInfo", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmFetchVendorInfoRequest
    {
        /// <summary>
        /// This stub sends only the target object; VMware's PbmFetchVendorInfo request also carries
        /// the resource type.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "urn:pbm", Order = 0)]
        public ManagedObjectReference _this;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmFetchVendorInfoResponse", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmFetchVendorInfoResponse
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmFindApplicableDefaultProfile", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmFindApplicableDefaultProfileRequest
    {
        /// <summary>
        /// This stub sends only the target object; VMware's PbmFindApplicableDefaultProfile request
        /// also carries the datastores to look up.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "urn:pbm", Order = 0)]
        public ManagedObjectReference _this;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmFindApplicableDefaultProfileResponse", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmFindApplicableDefaultProfileResponse
    {
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "urn:pbm")]
    public partial class PbmLegacyHubsNotSupported
    {
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "urn:pbm")]
    public partial class PbmNonExistentHubs
    {
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "urn:pbm")]
    public partial class PbmPlacementHub
    {
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "urn:pbm")]
    public partial class PbmProfileId
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmQueryAssociatedEntities", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmQueryAssociatedEntitiesRequest
    {
        /// <summary>
        /// This stub sends only the target object; VMware's PbmQueryAssociatedEntities request also
        /// carries the profiles whose entities are listed.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "urn:pbm", Order = 0)]
        public ManagedObjectReference _this;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmQueryAssociatedEntitiesResponse", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmQueryAssociatedEntitiesResponse
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmQueryAssociatedEntity", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmQueryAssociatedEntityRequest
    {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "urn:pbm", Order = 0)]
        public ManagedObjectReference _this;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmQueryAssociatedEntityResponse", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmQueryAssociatedEntityResponse
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmQueryAssociatedProfile", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmQueryAssociatedProfileRequest
    {
        /// <summary>
        /// This stub sends only the target object; VMware's PbmQueryAssociatedProfile request also
        /// carries the entity whose profiles are listed.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "urn:pbm", Order = 0)]
        public ManagedObjectReference _this;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmQueryAssociatedProfileResponse", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmQueryAssociatedProfileResponse
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmQueryAssociatedProfiles", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmQueryAssociatedProfilesRequest
    {
        /// <summary>
        /// This stub sends only the target object; VMware's PbmQueryAssociatedProfiles request also
        /// carries the entities whose profiles are listed.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "urn:pbm", Order = 0)]
        public ManagedObjectReference _this;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmQueryAssociatedProfilesResponse", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmQueryAssociatedProfilesResponse
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmQueryByRollupComplianceStatus", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmQueryByRollupComplianceStatusRequest
    {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "urn:pbm", Order = 0)]
        public ManagedObjectReference _this;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmQueryByRollupComplianceStatusResponse", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmQueryByRollupComplianceStatusResponse
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmQueryDefaultRequirementProfiles", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmQueryDefaultRequirementProfilesRequest
    {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "urn:pbm", Order = 0)]
        public ManagedObjectReference _this;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmQueryDefaultRequirementProfilesResponse", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmQueryDefaultRequirementProfilesResponse
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmQueryMatchingHub", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmQueryMatchingHubRequest
    {
        /// <summary>
        /// This stub sends only the target object; VMware's PbmQueryMatchingHub request also
        /// carries the hubs to search and the profile to match.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "urn:pbm", Order = 0)]
        public ManagedObjectReference _this;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmQueryMatchingHubResponse", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmQueryMatchingHubResponse
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmQueryMatchingHubWithSpec", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmQueryMatchingHubWithSpecRequest
    {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "urn:pbm", Order = 0)]
        public ManagedObjectReference _this;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmQueryMatchingHubWithSpecResponse", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmQueryMatchingHubWithSpecResponse
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmQueryProfile", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmQueryProfileRequest
    {
        /// <summary>
        /// This stub sends only the target object; VMware's PbmQueryProfile request also carries
        /// the resource type and the profile category.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "urn:pbm", Order = 0)]
        public ManagedObjectReference _this;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmQueryProfileResponse", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmQueryProfileResponse
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmQueryReplicationGroups", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmQueryReplicationGroupsRequest
    {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "urn:pbm", Order = 0)]
        public ManagedObjectReference _this;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmQueryReplicationGroupsResponse", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmQueryReplicationGroupsResponse
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmQuerySpaceStatsForStorageContainer", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmQuerySpaceStatsForStorageContainerRequest
    {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "urn:pbm", Order = 0)]
        public ManagedObjectReference _this;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmQuerySpaceStatsForStorageContainerResponse", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmQuerySpaceStatsForStorageContainerResponse
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmRetrieveContent", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmRetrieveContentRequest
    {
        /// <summary>
        /// This stub sends only the target object; VMware's PbmRetrieveContent request also carries
        /// the ids of the profiles to read.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "urn:pbm", Order = 0)]
        public ManagedObjectReference _this;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PbmRetrieveContentResponse", WrapperNamespace = "urn:pbm", IsWrapped = true)]
    public partial class PbmRetrieveContentResponse
    {
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "urn:pbm")]
    public partial class PbmServiceInstanceContent
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PrepareFailoverReplicationGroup_Task", WrapperNamespace = "urn:sms", IsWrapped = true)]
    public partial class PrepareFailoverReplicationGroup_TaskRequest
    {
        /// <summary>
        /// This stub sends only the target object; VMware's PrepareFailoverReplicationGroup_Task
        /// request also carries the ids of the replication groups.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "urn:sms", Order = 0)]
        public ManagedObjectReference _this;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "PrepareFailoverReplicationGroup_TaskResponse", WrapperNamespace = "urn:sms", IsWrapped = true)]
    public partial class PrepareFailoverReplicationGroup_TaskResponse
    {
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "urn:sms")]
    public partial class PromoteParam
    {
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "urn:sms")]
    public partial class ProviderBusy
    {
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "urn:sms")]
    public partial class ProviderConnectionFailed
    {
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "urn:sms")]
    public partial class ProviderOutOfResource
    {
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "urn:sms")]
    public partial class ProviderRegistrationFault
    {
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "urn:sms")]
    public partial class ProviderSyncFailed
    {
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "urn:sms")]
    public partial class ProviderUnavailable
    {
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "urn:sms")]
    public partial class ProviderUnregistrationFault
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "QueryArray", WrapperNamespace = "urn:sms", IsWrapped = true)]
    public partial class QueryArrayRequest
    {
        /// <summary>
        /// This stub sends only the target object; VMware's QueryArray request also carries the ids
        /// of the providers whose arrays are listed.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "urn:sms", Order = 0)]
        public ManagedObjectReference _this;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "QueryArrayResponse", WrapperNamespace = "urn:sms", IsWrapped = true)]
    public partial class QueryArrayResponse
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "QueryAssociatedBackingStoragePool", WrapperNamespace = "urn:sms", IsWrapped = true)]
    public partial class QueryAssociatedBackingStoragePoolRequest
    {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "urn:sms", Order = 0)]
        public ManagedObjectReference _this;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "QueryAssociatedBackingStoragePoolResponse", WrapperNamespace = "urn:sms", IsWrapped = true)]
    public partial class QueryAssociatedBackingStoragePoolResponse
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "QueryDatastoreBackingPoolMapping", WrapperNamespace = "urn:sms", IsWrapped = true)]
    public partial class QueryDatastoreBackingPoolMappingRequest
    {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "urn:sms", Order = 0)]
        public ManagedObjectReference _this;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "QueryDatastoreBackingPoolMappingResponse", WrapperNamespace = "urn:sms", IsWrapped = true)]
    public partial class QueryDatastoreBackingPoolMappingResponse
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "QueryDrsMigrationCapabilityForPerformanceEx", WrapperNamespace = "urn:sms", IsWrapped = true)]
    public partial class QueryDrsMigrationCapabilityForPerformanceExRequest
    {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "urn:sms", Order = 0)]
        public ManagedObjectReference _this;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "QueryDrsMigrationCapabilityForPerformanceExResponse", WrapperNamespace = "urn:sms", IsWrapped = true)]
    public partial class QueryDrsMigrationCapabilityForPerformanceExResponse
    {
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "urn:sms")]
    public partial class QueryExecutionFault
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "QueryFaultDomain", WrapperNamespace = "urn:sms", IsWrapped = true)]
    public partial class QueryFaultDomainRequest
    {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "urn:sms", Order = 0)]
        public ManagedObjectReference _this;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "QueryFaultDomainResponse", WrapperNamespace = "urn:sms", IsWrapped = true)]
    public partial class QueryFaultDomainResponse
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "QueryFileSystemAssociatedWithArray", WrapperNamespace = "urn:sms", IsWrapped = true)]
    public partial class QueryFileSystemAssociatedWithArrayRequest
    {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "urn:sms", Order = 0)]
        public ManagedObjectReference _this;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "QueryFileSystemAssociatedWithArrayResponse", WrapperNamespace = "urn:sms", IsWrapped = true)]
    public partial class QueryFileSystemAssociatedWithArrayResponse
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "QueryHostAssociatedWithLun", WrapperNamespace = "urn:sms", IsWrapped = true)]
    public partial class QueryHostAssociatedWithLunRequest
    {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "urn:sms", Order = 0)]
        public ManagedObjectReference _this;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "QueryHostAssociatedWithLunResponse", WrapperNamespace = "urn:sms", IsWrapped = true)]
    public partial class QueryHostAssociatedWithLunResponse
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "QueryLunAssociatedWithArray", WrapperNamespace = "urn:sms", IsWrapped = true)]
    public partial class QueryLunAssociatedWithArrayRequest
    {
        /// <summary>
        /// This stub sends only the target object; VMware's QueryLunAssociatedWithArray request
        /// also carries the id of the array.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "urn:sms", Order = 0)]
        public ManagedObjectReference _this;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "QueryLunAssociatedWithArrayResponse", WrapperNamespace = "urn:sms", IsWrapped = true)]
    public partial class QueryLunAssociatedWithArrayResponse
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "QueryLunAssociatedWithPort", WrapperNamespace = "urn:sms", IsWrapped = true)]
    public partial class QueryLunAssociatedWithPortRequest
    {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "urn:sms", Order = 0)]
        public ManagedObjectReference _this;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "QueryLunAssociatedWithPortResponse", WrapperNamespace = "urn:sms", IsWrapped = true)]
    public partial class QueryLunAssociatedWithPortResponse
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "QueryPointInTimeReplica", WrapperNamespace = "urn:sms", IsWrapped = true)]
    public partial class QueryPointInTimeReplicaRequest
    {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "urn:sms", Order = 0)]
        public ManagedObjectReference _this;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "QueryPointInTimeReplicaResponse", WrapperNamespace = "urn:sms", IsWrapped = true)]
    public partial class QueryPointInTimeReplicaResponse
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "QueryPortAssociatedWithArray", WrapperNamespace = "urn:sms", IsWrapped = true)]
    public partial class QueryPortAssociatedWithArrayRequest
    {
        /// <summary>
        /// This stub sends only the target object; VMware's QueryPortAssociatedWithArray request
        /// also carries the id of the array.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "urn:sms", Order = 0)]
        public ManagedObjectReference _this;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "QueryPortAssociatedWithArrayResponse", WrapperNamespace = "urn:sms", IsWrapped = true)]
    public partial class QueryPortAssociatedWithArrayResponse
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "QueryPortAssociatedWithProcessor", WrapperNamespace = "urn:sms", IsWrapped = true)]
    public partial class QueryPortAssociatedWithProcessorRequest
    {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "urn:sms", Order = 0)]
        public ManagedObjectReference _this;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "QueryPortAssociatedWithProcessorResponse", WrapperNamespace = "urn:sms", IsWrapped = true)]
    public partial class QueryPortAssociatedWithProcessorResponse
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "QueryProcessorAssociatedWithArray", WrapperNamespace = "urn:sms", IsWrapped = true)]
    public partial class QueryProcessorAssociatedWithArrayRequest
    {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "urn:sms", Order = 0)]
        public ManagedObjectReference _this;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "QueryProcessorAssociatedWithArrayResponse", WrapperNamespace = "urn:sms", IsWrapped = true)]
    public partial class QueryProcessorAssociatedWithArrayResponse
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "QueryProvider", WrapperNamespace = "urn:sms", IsWrapped = true)]
    public partial class QueryProviderRequest
    {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "urn:sms", Order = 0)]
        public ManagedObjectReference _this;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "QueryProviderResponse", WrapperNamespace = "urn:sms", IsWrapped = true)]
    public partial class QueryProviderResponse
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "QueryReplicationGroupInfo", WrapperNamespace = "urn:sms", IsWrapped = true)]
    public partial class QueryReplicationGroupInfoRequest
    {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "urn:sms", Order = 0)]
        public ManagedObjectReference _this;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "QueryReplicationGroupInfoResponse", WrapperNamespace = "urn:sms", IsWrapped = true)]
    public partial class QueryReplicationGroupInfoResponse
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "QueryReplicationGroup", WrapperNamespace = "urn:sms", IsWrapped = true)]
    public partial class QueryReplicationGroupRequest
    {
        /// <summary>
        /// This stub sends only the target object; VMware's QueryReplicationGroup request also
        /// carries the ids of the groups to read.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "urn:sms", Order = 0)]
        public ManagedObjectReference _this;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "QueryReplicationGroupResponse", WrapperNamespace = "urn:sms", IsWrapped = true)]
    public partial class QueryReplicationGroupResponse
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "QueryReplicationPeer", WrapperNamespace = "urn:sms", IsWrapped = true)]
    public partial class QueryReplicationPeerRequest
    {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "urn:sms", Order = 0)]
        public ManagedObjectReference _this;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "QueryReplicationPeerResponse", WrapperNamespace = "urn:sms", IsWrapped = true)]
    public partial class QueryReplicationPeerResponse
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "ReverseReplicateGroup_Task", WrapperNamespace = "urn:sms", IsWrapped = true)]
    public partial class ReverseReplicateGroup_TaskRequest
    {
        /// <summary>
        /// This stub sends only the target object; VMware's ReverseReplicateGroup_Task request also
        /// carries the ids of the replication groups to reverse.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "urn:sms", Order = 0)]
        public ManagedObjectReference _this;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "ReverseReplicateGroup_TaskResponse", WrapperNamespace = "urn:sms", IsWrapped = true)]
    public partial class ReverseReplicateGroup_TaskResponse
    {
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "urn:vim25")]
    public partial class RuntimeFault
    {
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "urn:sms")]
    public partial class SmsAboutInfo
    {
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "urn:sms")]
    public partial class SmsProviderInfo
    {
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "urn:sms")]
    public partial class SmsProviderSpec
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "SmsRefreshCACertificatesAndCRLs_Task", WrapperNamespace = "urn:sms", IsWrapped = true)]
    public partial class SmsRefreshCACertificatesAndCRLs_TaskRequest
    {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "urn:sms", Order = 0)]
        public ManagedObjectReference _this;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "SmsRefreshCACertificatesAndCRLs_TaskResponse", WrapperNamespace = "urn:sms", IsWrapped = true)]
    public partial class SmsRefreshCACertificatesAndCRLs_TaskResponse
    {
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "urn:sms")]
    public partial class SmsReplicationFault
    {
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "urn:sms")]
    public partial class SmsTaskInfo
    {
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "urn:sms")]
    public partial class StorageArray
    {
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "urn:sms")]
    public partial class StorageCapability
    {
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "urn:sms")]
    public partial class StorageContainerResult
    {
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "urn:sms")]
    public partial class StorageContainerSpec
    {
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "urn:sms")]
    public partial class StoragePort
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "SyncReplicationGroup_Task", WrapperNamespace = "urn:sms", IsWrapped = true)]
    public partial class SyncReplicationGroup_TaskRequest
    {
        /// <summary>
        /// This stub sends only the target object; VMware's SyncReplicationGroup_Task request also
        /// carries the group ids and the name for the point-in-time replica.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "urn:sms", Order = 0)]
        public ManagedObjectReference _this;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "SyncReplicationGroup_TaskResponse", WrapperNamespace = "urn:sms", IsWrapped = true)]
    public partial class SyncReplicationGroup_TaskResponse
    {
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "urn:sms")]
    public partial class TestFailoverParam
    {
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "TestFailoverReplicationGroupStop_Task", WrapperNamespace = "urn:sms", IsWrapped = true)]
    public partial class TestFailoverReplicationGroupStop_TaskRequest
    {
        /// <summary>
        /// This stub sends only the target object; VMware's TestFailoverReplicationGroupStop_Task
        /// request also carries the group ids and a flag that forces the stop.
        /// </summary>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace = "urn:sms", Order = 0)]
        public ManagedObjectReference _this;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName = "TestFailoverReplicationGroupStop_TaskResponse", WrapperNamespace = "urn:sms", IsWrapped = true)]
    public partial class TestFailoverReplicationGroupStop_TaskResponse
    {
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "urn:sms")]
    public partial class TooMany
    {
    }
}
