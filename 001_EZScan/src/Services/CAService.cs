/*
 * Reads every row of a certificate authority's database through the CERTADMINLib COM view and
 * turns each issued certificate into an `ADCSCertModel`. For each row, it walks the columns by
 * display name to collect the request id, requester, template, expiry and PEM text. It parses the
 * PEM text to fill in the certificate's domains, issuer and start date. A row is kept only if it
 * has certificate text, its template is in the monitored list (or the list is "*"), and it has not
 * been expired for more than two days. Any exception is written to the console service, and the
 * method then returns null instead of a list.
 */
using Microsoft.Extensions.Logging;
using CERTADMINLib;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using CTMon.Shared.Models;
using System.Net.Http;
using System.Net.Http.Headers;
using ezsshShared.Services;

namespace EZScan.Services
{
    public class CAService : ICAService
    {

        /// <summary>
        /// Encoding flags for GetValue: 0 returns the certificate as PEM text with its header
        /// lines, and 2 returns other columns as plain values.
        /// </summary>
        private const int CV_OUT_BASE64HEADER = 0;
        private const int CV_OUT_BINARY = 2;
        private readonly ConsoleService _consoleService;
        public CAService(ConsoleService consoleService)
        {
            _consoleService = consoleService;
        }

        public List<ADCSCertModel> GetCACerts(string caName, string monitoredTemplates)
        {
            try
            {
                List<ADCSCertModel> certModels = new List<ADCSCertModel>();
                // Whitespace is stripped and the list is lower-cased so that " Web , User "
                // matches the templates "web" and "user". A null list makes Regex.Replace throw,
                // so the method returns null.
                monitoredTemplates = Regex.Replace(monitoredTemplates, @"\s+", "");
                string[] templates = monitoredTemplates.ToLower().Split(',');
                CCertViewClass certView = new();
                certView.OpenConnection(caName);

                // Every column is selected, so each row exposes all the fields the switch below
                // looks for.
                int nFieldCount = certView.GetColumnCount(0);
                certView.SetResultColumnCount(nFieldCount);

                for (int nField = 0; nField < nFieldCount; nField++)
                {
                    certView.SetResultColumn(nField);
                }

                IEnumCERTVIEWROW certRow = certView.OpenView();
                certRow.Reset();
                int rowCount = 0;
                while (certRow.Next() != -1)
                {
                    rowCount++;
                    IEnumCERTVIEWCOLUMN pCol = certRow.EnumCertViewColumn();

                    ADCSCertModel cert = new ADCSCertModel();
                    // If a row has no expiry column, or its expiry cannot be parsed, notAfter
                    // stays at now, and the row passes the age check.
                    DateTime notAfter = DateTime.Now;

                    while (pCol.Next() != -1)
                    {
                        switch (pCol.GetDisplayName())
                        {
                            case "Request ID":
                                object? rowValue = pCol.GetValue(CV_OUT_BINARY);
                                // Here `continue` moves on to the next column, leaving the field
                                // unset.
                                if (rowValue == null) continue;
                                cert.RequestID = rowValue.ToString();
                                break;

                            case "Binary Certificate":
                                rowValue = pCol.GetValue(CV_OUT_BASE64HEADER);
                                if (rowValue == null) continue;
                                cert.Base64Cert = rowValue.ToString();
                                if (String.IsNullOrWhiteSpace(cert.Base64Cert)) continue;
                                GetCertificateDetails(cert.Base64Cert, cert);
                                break;

                            case "Requester Name": //Also known as Enrollee
                                rowValue = pCol.GetValue(CV_OUT_BINARY);
                                if (rowValue == null) continue;
                                cert.RequesterName = rowValue.ToString();
                                break;
                            case "Certificate Template":
                                rowValue = pCol.GetValue(CV_OUT_BINARY);
                                if (rowValue == null) continue;
                                cert.CertificateTemplate = rowValue.ToString();
                                break;
                            case "Certificate Expiration Date":
                                rowValue = pCol.GetValue(CV_OUT_BINARY);
                                if (rowValue != null)
                                    DateTime.TryParse(rowValue.ToString(), out notAfter);
                                break;
                            default:
                                break;
                        }
                    }

                    if (!String.IsNullOrWhiteSpace(cert.Base64Cert))
                    {

                        if (!monitoredTemplates.Equals("*"))
                        {
                            // A certificate without a template compares as null, and so it is
                            // dropped unless the list is "*".
                            if (!templates.Contains(cert.CertificateTemplate?.ToLower())) continue;
                        }

                        // Certificates that expired less than two days ago are kept; for example,
                        // one that expired yesterday is included, and one that expired three days
                        // ago is not.
                        if (notAfter > DateTime.Now.AddDays(-2))
                            certModels.Add(cert);
                    }

                }

                return certModels;
            }
            catch (Exception ex)
            {
                _consoleService.WriteError(ex);
            }
            return null;
        }

        /// <summary>
        /// A parse failure is only logged, so the model keeps its PEM text but has no domains or
        /// issuer.
        /// </summary>
        private void GetCertificateDetails(string certificate, ADCSCertModel cert)
        {
            try
            {
                X509Certificate2 certificateObj = new(Convert.FromBase64String(ScrubHeaders(certificate)));

                List<string> domains = GetSubjectAlternativeName(certificateObj);
                // The subject is lower-cased, its whitespace is removed, and "cn=" is dropped, so
                // "CN=Host.Corp.Local" is added as "host.corp.local".
                domains.Add(Regex.Replace(certificateObj.SubjectName.Name.ToLower(), @"\s", "").Replace("cn=", ""));

                cert.Domains = domains;
                cert.IssuingCA = certificateObj.Issuer;
                cert.NotBefore = certificateObj.NotBefore;
            }
            catch (Exception ex)
            {
                _consoleService.WriteError(ex);
            }
        }

        private static List<string> GetSubjectAlternativeName(X509Certificate2 cert)
        {
            List<string> certificateDomains = new List<string>();
            string? extension = cert.Extensions
                .Cast<X509Extension>()
                .Where(n => n.Oid?.Value == "2.5.29.17")
                .Select(n => new AsnEncodedData(n.Oid, n.RawData))
                .Select(n => n.Format(true))
                .FirstOrDefault();

            if (extension != null)
            {
                string[] extensions = extension.Split(new string[] { "\r\n", "\r", "\n", ", " }, StringSplitOptions.None);
                foreach (string ext in extensions)
                {
                    var dnsMatch = Regex.Match(ext, "^(.*)=(.*)");
                    var ipsMatch = Regex.Match(ext, "^(.*):(.*)");

                    if (dnsMatch.Groups.Count > 1 && !String.IsNullOrWhiteSpace(dnsMatch.Groups[2].Value))
                    {
                        certificateDomains.Add(dnsMatch.Groups[2].Value.Trim().ToLower());
                    }
                    else if (ipsMatch.Groups.Count > 1 && !String.IsNullOrWhiteSpace(ipsMatch.Groups[2].Value))
                    {
                        certificateDomains.Add(ipsMatch.Groups[2].Value.Trim().ToLower());
                    }
                }
            }
            return certificateDomains;
        }

        private static string ScrubHeaders(string cert)
        {
            // Removes PEM armor lines such as "-----BEGIN CERTIFICATE-----" so that the rest
            // decodes as Base64.
            return Regex.Replace(cert, "-----[a-z A-Z]+-----", "").Trim();
        }

    }
}
