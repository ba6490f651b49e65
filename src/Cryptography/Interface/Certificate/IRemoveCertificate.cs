/*
 * Declares no members, so implementing it adds no behaviour at all.
 */
namespace Shared.Cryptography.Interface.Certificate {
    public interface IRemoveCertificate {
    }
}
