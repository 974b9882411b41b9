/*
 * Supplies a signature carrier from a fixed local file. StoreSignatureSourceAsync either returns
 * that file's own path or copies it to a target path. Remove deletes a carrier but never the
 * source file itself. Failures are logged as warnings through the injected ILogger instead of
 * being thrown.
 */
using System;
using System.Threading.Tasks;

namespace Zenvonix.Security.SoftwareAuthentication
{
    /// <summary>
    /// Signature source that supplies a signature from a local certificate file.
    /// </summary>
    public class CertificateFileSource : ISignatureSource
    {
        private readonly string path;
        private readonly IFiles file;
        private readonly ILogger log;

        public CertificateFileSource(string path, IFiles file, ILogger log)
        {
            this.path = path;
            this.file = file;
            this.log = log;
        }

        public void Remove(string path)
        {
            // The case-insensitive match keeps the source file: a call to
            // StoreSignatureSourceAsync without a target returned this same path, so a later
            // Remove of that path does nothing.
            if (this.path.Equals(path, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            try
            {
                file.Delete(path);
            }
            catch (Exception x)
            {
                log.Warning("Could not delete signature carrier at " + path + ": " + x.Message);
            }
        }

        public Task<string> StoreSignatureSourceAsync(string targetPath)
        {
            if (targetPath != null)
            {
                try
                {
                    file.Copy(this.path, targetPath);
                }
                catch (Exception x)
                {
                    log.Warning($"Could not copy signature carrier from {this.path} to {targetPath}: {x.Message}");
                    return Task.FromResult<string>(null);
                }

                return Task.FromResult(targetPath);
            }

            return Task.FromResult(this.path);
        }
    }
}
