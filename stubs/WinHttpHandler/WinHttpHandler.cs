// Stand-in for System.Net.Http.WinHttpHandler: NuGet serves the package, but it calls Windows' winhttp.dll
// and throws DllNotFoundException under Mono. An HttpClientHandler with the one member that ApiClient sets.
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace System.Net.Http
{
    public class WinHttpHandler : HttpClientHandler
    {
        public Func<HttpRequestMessage, X509Certificate2, X509Chain, SslPolicyErrors, bool> ServerCertificateValidationCallback
        {
            get => ServerCertificateCustomValidationCallback;
            set => ServerCertificateCustomValidationCallback = value;
        }
    }
}
