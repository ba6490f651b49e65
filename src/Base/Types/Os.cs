/*
 * Holds six strings describing an operating system, serialized with DataContract under lowercase
 * member names and compared by value across all six.
 */
using System.Runtime.Serialization;

namespace Shared.Base.Types
{
    /// <summary>
    /// Operating system description, sent as the "os" device claim. Equal values compare equal so
    /// an unchanged system gives unchanged claims.
    /// </summary>
    [DataContract]
    public class Os
    {
        /// <summary>
        /// Setters are private so the values stay fixed after construction; DataContractSerializer
        /// can still set them when deserializing.
        /// </summary>
        [DataMember(Name = "name")] public string Name { get; private set; }

        [DataMember(Name = "platform")] public string Platform { get; private set; }

        [DataMember(Name = "version")] public string Version { get; private set; }

        [DataMember(Name = "formFactor")] public string FormFactor { get; private set; }

        [DataMember(Name = "architecture")] public string Architecture { get; private set; }

        [DataMember(Name = "hostname")] public string Hostname { get; private set; }

        public Os(string name, string platform, string version, string formFactor, string architecture,
            string hostname)
        {
            Name = name;
            Platform = platform;
            Version = version;
            FormFactor = formFactor;
            Architecture = architecture;
            Hostname = hostname;
        }

        /// <summary>
        /// String == compares ordinally and treats two nulls as equal, so objects whose matching
        /// fields are both null still compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is Os other && Name == other.Name && Platform == other.Platform &&
                   Version == other.Version && FormFactor == other.FormFactor &&
                   Architecture == other.Architecture && Hostname == other.Hostname;
        }

        /// <summary>
        /// Hashes the same six fields that Equals compares, so equal objects always give equal
        /// hashes.
        /// </summary>
        public override int GetHashCode()
        {
            return (Name, Platform, Version, FormFactor, Architecture, Hostname).GetHashCode();
        }

        /// <summary>
        /// A short form for logs that leaves out platform, form factor and hostname; for example
        /// "Windows", "10.0" and "x64" give "Windows 10.0 (x64)".
        /// </summary>
        public override string ToString()
        {
            return $"{Name} {Version} ({Architecture})";
        }
    }
}
