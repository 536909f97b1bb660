/*
 * Zero means success and every failure is negative. Codes -1 to -4 are general errors, and codes
 * -11 to -19 come from checking a signature and its certificate chain.
 */
namespace IxriVan.Crypto
{
	/// <summary>
	/// Коды результата подписи и проверки подписи.
	/// </summary>
	public enum ErrorCode
	{
		OperationSucceeded = 0,
		InternalError = -1,
		OperationCanceled = -2,
		CertificateNotFound = -3,
		WrongArgument = -4,
		CannotFindSignatureDataCorrespondingSelector = -11,
		InvalidSignature = -12,
		UnsupportedSignatureAlgorithm = -13,
		CertificateExpired = -14,
		CertificateHasInvalidSignature = -15,
		CACertificateNotFound = -16,
		RootCACertificateNotFound = -17,
		RevokationStatusIsUnknown = -18,
		CertificateRevoked = -19,
	}
}
