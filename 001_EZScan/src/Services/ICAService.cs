/*
 * Contract for pulling certificate records from a CA, filtered by templates.
 */
using CTMon.Shared.Models;

namespace EZScan.Services
{
    public interface ICAService
    {
        public List<ADCSCertModel> GetCACerts(string caName, string monitoredTemplates);
    }
}
