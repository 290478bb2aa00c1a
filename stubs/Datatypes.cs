// Stand-in for the maker's datatypes: each message names its datatype by its own type name.
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Metadata;

namespace Torritix.TechHub.Datatypes
{
    public partial class ApplicationCrashEvent : IMetadataProvider<ICollectionDatatypeMetadata>
    {
        public ICollectionDatatypeMetadata Metadata => new DatatypeMetadata<CollectionDatatypeMetadata>(new DatatypeId(nameof(ApplicationCrashEvent)));
    }

    public partial class ApplicationHangEvent : IMetadataProvider<ICollectionDatatypeMetadata>
    {
        public ICollectionDatatypeMetadata Metadata => new DatatypeMetadata<CollectionDatatypeMetadata>(new DatatypeId(nameof(ApplicationHangEvent)));
    }

    public partial class DiagnosticPerformanceEvent : IMetadataProvider<ICollectionDatatypeMetadata>
    {
        public ICollectionDatatypeMetadata Metadata => new DatatypeMetadata<CollectionDatatypeMetadata>(new DatatypeId(nameof(DiagnosticPerformanceEvent)));
    }

    public partial class BsodEvent : IMetadataProvider<ICollectionDatatypeMetadata>
    {
        public ICollectionDatatypeMetadata Metadata => new DatatypeMetadata<CollectionDatatypeMetadata>(new DatatypeId(nameof(BsodEvent)));
    }

    public partial class BsodEventList : IMetadataProvider<ICollectionDatatypeMetadata>
    {
        public ICollectionDatatypeMetadata Metadata => new DatatypeMetadata<CollectionDatatypeMetadata>(new DatatypeId(nameof(BsodEventList)));
    }

    public partial class WERBsodEvent : IMetadataProvider<ICollectionDatatypeMetadata>
    {
        public ICollectionDatatypeMetadata Metadata => new DatatypeMetadata<CollectionDatatypeMetadata>(new DatatypeId(nameof(WERBsodEvent)));
    }

    public partial class UnexpectedShutdownEvent : IMetadataProvider<ICollectionDatatypeMetadata>
    {
        public ICollectionDatatypeMetadata Metadata => new DatatypeMetadata<CollectionDatatypeMetadata>(new DatatypeId(nameof(UnexpectedShutdownEvent)));
    }

    public partial class WiFiConnectEvent : IMetadataProvider<ICollectionDatatypeMetadata>
    {
        public ICollectionDatatypeMetadata Metadata => new DatatypeMetadata<CollectionDatatypeMetadata>(new DatatypeId(nameof(WiFiConnectEvent)));
    }

    public partial class WirelessSecurityEvent : IMetadataProvider<ICollectionDatatypeMetadata>
    {
        public ICollectionDatatypeMetadata Metadata => new DatatypeMetadata<CollectionDatatypeMetadata>(new DatatypeId(nameof(WirelessSecurityEvent)));
    }

    public partial class OsBootInfo : IMetadataProvider<ICollectionDatatypeMetadata>
    {
        public ICollectionDatatypeMetadata Metadata => new DatatypeMetadata<CollectionDatatypeMetadata>(new DatatypeId(nameof(OsBootInfo)));
    }

    public partial class OsRestartShutdownInfo : IMetadataProvider<ICollectionDatatypeMetadata>
    {
        public ICollectionDatatypeMetadata Metadata => new DatatypeMetadata<CollectionDatatypeMetadata>(new DatatypeId(nameof(OsRestartShutdownInfo)));
    }

    public partial class OperatingSystemUptimeInfo : IMetadataProvider<ICollectionDatatypeMetadata>
    {
        public ICollectionDatatypeMetadata Metadata => new DatatypeMetadata<CollectionDatatypeMetadata>(new DatatypeId(nameof(OperatingSystemUptimeInfo)));
    }
}
