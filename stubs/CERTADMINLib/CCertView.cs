// Stand-in for CERTADMINLib, the Windows CA admin COM library (CCertView), which can't be had here.
// The CA database is the folder that the CERTADMIN_DATABASE environment variable names: one subfolder per CA, named as
// the part of "server\CA name" after the backslash, and one PEM certificate file per issued request in it.
using System.Formats.Asn1;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace CERTADMINLib
{
    public interface IEnumCERTVIEWROW
    {
        void Reset();
        int Next();
        IEnumCERTVIEWCOLUMN EnumCertViewColumn();
    }

    public interface IEnumCERTVIEWCOLUMN
    {
        int Next();
        string GetDisplayName();
        object? GetValue(int Flags);
    }

    public class CCertViewClass
    {
        private const int CV_OUT_BASE64HEADER = 0;
        private static readonly string[] Columns = { "Request ID", "Requester Name", "Certificate Template", "Certificate Expiration Date", "Binary Certificate" };
        private readonly List<int> _resultColumns = new();
        private string[] _files = Array.Empty<string>();

        public void OpenConnection(string strConfig)
        {
            string folder = Path.Combine(Environment.GetEnvironmentVariable("CERTADMIN_DATABASE") ?? "", strConfig.Substring(strConfig.IndexOf('\\') + 1));
            if (!Directory.Exists(folder))
            {
                throw new COMException($"CCertView::OpenConnection: The RPC server is unavailable. 0x800706ba (WIN32: 1722 RPC_S_SERVER_UNAVAILABLE) {strConfig}", unchecked((int)0x800706BA));
            }
            _files = Directory.GetFiles(folder).Order().ToArray();
        }

        /// <summary>
        /// Always gives the five columns, whatever fResultColumn asks for; CCertView gives the
        /// count of the chosen result columns when fResultColumn asks for those.
        /// </summary>
        public int GetColumnCount(int fResultColumn) => Columns.Length;

        public void SetResultColumnCount(int cResultColumn) => _resultColumns.Clear();

        public void SetResultColumn(int ColumnIndex) => _resultColumns.Add(ColumnIndex);

        public IEnumCERTVIEWROW OpenView() => new RowEnumerator(_files, _resultColumns.ToArray());

        private class RowEnumerator : IEnumCERTVIEWROW
        {
            private readonly string[] _files;
            private readonly int[] _columns;
            private int _row = -1;

            public RowEnumerator(string[] files, int[] columns)
            {
                _files = files;
                _columns = columns;
            }

            public void Reset() => _row = -1;

            public int Next() => ++_row < _files.Length ? _row : -1;

            public IEnumCERTVIEWCOLUMN EnumCertViewColumn() => new ColumnEnumerator(_files[_row], _row + 1, _columns);
        }

        private class ColumnEnumerator : IEnumCERTVIEWCOLUMN
        {
            private readonly string _file;
            private readonly int _requestId;
            private readonly int[] _columns;
            private readonly X509Certificate2 _certificate;
            private int _column = -1;

            public ColumnEnumerator(string file, int requestId, int[] columns)
            {
                _file = file;
                _requestId = requestId;
                _columns = columns;
                _certificate = X509Certificate2.CreateFromPem(File.ReadAllText(file));
            }

            public int Next() => ++_column < _columns.Length ? _column : -1;

            public string GetDisplayName() => Columns[_columns[_column]];

            public object? GetValue(int Flags)
            {
                switch (GetDisplayName())
                {
                    case "Request ID":
                        return _requestId;
                    case "Requester Name":
                        return Path.GetFileNameWithoutExtension(_file);
                    case "Certificate Template":
                        // the certificate template name extension, a BMPString
                        X509Extension? template = _certificate.Extensions["1.3.6.1.4.1.311.20.2"];
                        return template == null ? null : new AsnReader(template.RawData, AsnEncodingRules.DER).ReadCharacterString(UniversalTagNumber.BMPString);
                    case "Certificate Expiration Date":
                        return _certificate.NotAfter;
                    default:
                        return Flags == CV_OUT_BASE64HEADER ? _certificate.ExportCertificatePem() : Convert.ToBase64String(_certificate.RawData);
                }
            }
        }
    }
}
