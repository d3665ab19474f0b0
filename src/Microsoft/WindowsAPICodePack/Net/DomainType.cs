namespace Microsoft.WindowsAPICodePack.Net {
    /// <summary>
    /// ネットワークのドメインの種類
    /// </summary>
    public enum DomainType {
        /// <summary>
        /// ドメイン ネットワークではない。
        /// </summary>
        NonDomainNetwork = 0,

        /// <summary>
        /// ドメイン ネットワーク。
        /// </summary>
        DomainNetwork = 1,

        /// <summary>
        /// ドメイン認証されているネットワーク。
        /// </summary>
        DomainAuthenticated = 2,
    }
}
