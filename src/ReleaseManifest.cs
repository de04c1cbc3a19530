/*
 * Maps the release manifest JSON onto properties through data-contract member names, so each
 * camelCase key fills its property; the tests deserialize served bytes into it and then validate
 * the schema, key id, channel, version, URL, hash and size.
 */
using System.Runtime.Serialization;

namespace Torrirex.WebSetup
{
    [DataContract]
    internal sealed class ReleaseManifest
    {
        [DataMember(Name = "schemaVersion")]
        public int SchemaVersion { get; set; }

        [DataMember(Name = "keyId")]
        public string KeyId { get; set; }

        [DataMember(Name = "channel")]
        public string Channel { get; set; }

        [DataMember(Name = "version")]
        public string Version { get; set; }

        [DataMember(Name = "packageUrl")]
        public string PackageUrl { get; set; }

        [DataMember(Name = "packageSha256")]
        public string PackageSha256 { get; set; }

        [DataMember(Name = "packageSize")]
        public long PackageSize { get; set; }
    }
}
