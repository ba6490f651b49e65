using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Shared.Cryptography.Interface.Certificate
{
    public interface ICertificateManager
    {
        List<X509Certificate2> FindAuthenticationCertificates(bool useLocalComputer = false);
    }
}
