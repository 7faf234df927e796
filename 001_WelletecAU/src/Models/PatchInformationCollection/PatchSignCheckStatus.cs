/*
 * Possible results of checking a patch's signature, including Unknown.
 */
namespace Welletec.AU.Models.PatchInformationCollection
{
    public enum PatchSignCheckStatus
    {
        SignatureOK,
        SignatureNotWelletec,
        SignatureFailed,
        Unknown
    }
}
