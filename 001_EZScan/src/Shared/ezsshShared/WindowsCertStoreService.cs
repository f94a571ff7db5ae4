using System.Security.Cryptography.X509Certificates;

namespace ezsshShared.Services
{
    public static class WindowsCertStoreService
    {
        /// <summary>
        /// Finds a certificate by subject name in the current user's personal store
        /// </summary>
        /// <returns>The certificate, or null when absent</returns>
        public static X509Certificate2? GetCertFromWinStoreBySubject(string subjectName)
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            return store.Certificates.Find(X509FindType.FindBySubjectName, subjectName, false).FirstOrDefault();
        }
    }
}
