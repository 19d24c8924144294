namespace MiviTra
{
    /// <summary>One plugin as the handshake compares it: GUID, version and DLL hash.</summary>
    internal sealed class ModFingerprint
    {
        public ModFingerprint(string guid, string version, string sha256)
        {
            Guid = guid;
            Version = version;
            Sha256 = sha256;
        }

        public string Guid { get; }
        public string Version { get; }
        public string Sha256 { get; }
    }
}
