namespace Zenvonix.Security.SoftwareAuthentication
{
    public enum VerificationType
    {
        /// <summary>
        /// Default value; Certificates treats it the same as SignatureCarrier.
        /// </summary>
        Unknown,
        /// <summary>
        /// The file contains a signature sent from the server.
        /// </summary>
        SignatureCarrier,

        /// <summary>
        /// The file contains a certificate that can be used to
        /// sign entities.
        /// </summary>
        Certificate
    }
}
