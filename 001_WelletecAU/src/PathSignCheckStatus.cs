/*
 * Possible outcomes of a signature check, including an unknown result.
 */
namespace Welletec.AU
{
    public enum PathSignCheckStatus
    {
        SignatureOK,
        SignatureNotWelletec,
        SignatureFailed,
        Unknow
    }
}
