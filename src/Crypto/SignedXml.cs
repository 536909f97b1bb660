/*
 * Entry points for signing and checking signatures. SignXml makes an XMLDSig signature through
 * STBSignedXml, and SignAsn1 makes a Base64 CMS message. VerifyXml and DisplayXml look up one
 * signature by id, and GetErrorInfo turns the int codes into Russian text. Both signing methods
 * get their certificate from CertificateUtils.MtGetValidCertificate, so they may show provider,
 * container and error dialogs, and they return false when it yields null.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using IxriVan;
using IxriVan.Crypto.Xml;

namespace IxriVan.Crypto
{
	public class SignedXml
	{
		public static bool SignXml(XmlDocument xml, string keyId, string[] references, uint flags, out string signedXml)
		{
			// signedXml stays null on every failure path. It is set only when ComputeSignature
			// returns OperationSucceeded.
			signedXml = null;
			if (xml == null || references == null || references.Length == 0)
			{
                SeldarexHelper.AddMessageTask("Отсутствуют данные для подписи");
				return false;
			}
			try
			{
				STBSignedXml signedDataXml = null;
				try
				{
					signedDataXml = new STBSignedXml(xml);
				}
				catch (Exception exception)
				{
					Log.Error("Ошибка при создании STBSignedXml: {0}", exception);
					return false;
				}

                // A cancel anywhere in the provider, container or key dialogs arrives here as
                // null.
                X509Certificate2 certificate = CertificateUtils.MtGetValidCertificate();
                if (certificate == null)
                {
                    SeldarexHelper.AddMessageTask("Не удалось выбрать криптоконтейнер с действующим сертификатом.");
                    return false;
                }

				// flags is cast to SignatureOptions without checking, so any bit pattern passes
				// through. references lists the ids the signature covers.
				int errno = signedDataXml.ComputeSignature(certificate, references, (SignatureOptions) flags);
				signedXml = errno == (int) ErrorCode.OperationSucceeded ? signedDataXml.GetXml() : null;
                return errno == (int)ErrorCode.OperationSucceeded;
			}
			catch (Exception exception)
			{
                // Any exception, including one from the certificate dialogs or ComputeSignature,
                // becomes a queued message and a false result.
                SeldarexHelper.AddMessageTask(string.Format("Сообщение об ошибке: {0}", exception));
				return false;
			}
		}

        /// <summary>
        /// Signs the UTF-8 bytes of sourceData as CMS with the chosen certificate. The content is
        /// embedded, since SignedCms is non-detached by default, and the DER encoding is returned
        /// as Base64. There is no catch, so errors from signing reach the caller.
        /// </summary>
        public static bool SignAsn1(string sourceData, out string signedData)
        {
            signedData = null;

            X509Certificate2 certificate = CertificateUtils.MtGetValidCertificate();
            if (certificate == null)
            {
                SeldarexHelper.AddMessageTask("Не удалось выбрать криптоконтейнер с действующим сертификатом.");
                return false;
            }

            SignedCms signedCms = new SignedCms(new ContentInfo(
                Encoding.UTF8.GetBytes(sourceData)
                ));
            
            CmsSigner signer = new CmsSigner(certificate); // кто подписывает
            signedCms.ComputeSignature(signer);
            signedData = Convert.ToBase64String(signedCms.Encode());

            return true;
        }

		/// <summary>
		/// Returns WrongArgument for empty input and CannotFindSignatureDataCorrespondingSelector
		/// when no signature has that id. Any exception gives InternalError; otherwise the
		/// signature's own Status is returned.
		/// </summary>
		public int VerifyXml(string xml, string signatureId, uint flags)
		{
			Log.Info("Вызов VerifyXml. Идентификатор подписи: {0}, Флаги: {1}", signatureId, flags);
			if (string.IsNullOrEmpty(xml) || string.IsNullOrEmpty(signatureId))
			{
				Log.Warning("Отсутствуют данные подписи");
				return (int) ErrorCode.WrongArgument;
			}
			Log.Info("Размер подписанных данных: {0} байт", Encoding.UTF8.GetByteCount(xml));
			try
			{
				STBSignedXml signedDataXml = new STBSignedXml(xml, (VerifyOptions) flags);
				STBXmlSignature signature = signedDataXml.Signatures[signatureId];
				if (signature == null)
				{
					Log.Warning("Подпись с указанным идентификатором отсутствует в подписанных данных");
					return (int) ErrorCode.CannotFindSignatureDataCorrespondingSelector;
				}
				int status = signature.Status;
				Log.Info("Результат проверки подписи: {0}", status);
				return status;
			}
			catch (Exception exception)
			{
				// The single-string Log.Error overload does nothing, so the exception is reported
				// only through InternalError.
				Log.Error(string.Format("Сообщение об ошибке: {0}", exception));
				return (int) ErrorCode.InternalError;
			}
		}

		/// <summary>
		/// Shows the signature with the given id in a modal SignedXmlUIForm owned by the control
		/// behind handle. Empty input or an unknown id shows nothing.
		/// </summary>
		[SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "System.Windows.Forms.DialogResult.Get(System.Int32)")]
		public void DisplayXml(string xml, string signatureId, IntPtr handle)
		{
			Log.Info("Вызов DisplayXml. Идентификатор подписи: {0}, Окно: {1}", signatureId, handle);
			if (string.IsNullOrEmpty(xml) || string.IsNullOrEmpty(signatureId))
			{
				Log.Warning("Отсутствуют данные подписи");
				return;
			}
			Log.Info("Размер подписанных данных: {0} байт", Encoding.UTF8.GetByteCount(xml));
			try
			{
				STBXmlSignature signature = new STBSignedXml(xml).Signatures[signatureId];
				if (signature == null)
					return;

				using (SignedXmlUIForm form = new SignedXmlUIForm(signature))
					form.ShowDialog(Control.FromHandle(handle));
			}
			catch (Exception exception)
			{
				// This is the single-string overload, so the error is dropped without any message.
				Log.Error(string.Format("Сообщение об ошибке: {0}", exception));
			}
		}

		/// <summary>
		/// Turns an ErrorCode value into user text. Any value not listed gets the unknown-error
		/// text.
		/// </summary>
		public string GetErrorInfo(int errno)
		{
			switch (errno)
			{
				case (int) ErrorCode.CertificateRevoked:
					return "Сертификат отозван";

				case (int) ErrorCode.RevokationStatusIsUnknown:
					return "Невозможно определить статус отзыва сертификата";

				case (int) ErrorCode.RootCACertificateNotFound:
					return "Недействительный сертификат ЦС";

				case (int) ErrorCode.CACertificateNotFound:
					return "Отсутствует сертификат ЦС";

				case (int) ErrorCode.CertificateHasInvalidSignature:
					return "Неверная подпись сертификата";

				case (int) ErrorCode.CertificateExpired:
					return "Срок действия сертификата истек";

				case (int) ErrorCode.UnsupportedSignatureAlgorithm:
					return "Криптоалгоритм подписи не поддерживается";

				case (int) ErrorCode.InvalidSignature:
					return "Неверная подпись";

				case (int) ErrorCode.CannotFindSignatureDataCorrespondingSelector:
					return "Подпись не соответствует данным";

				case (int) ErrorCode.WrongArgument:
					return "Неверные параметры вызова функции";

				case (int) ErrorCode.CertificateNotFound:
					return "Не найден действительный сертификат пользователя";

				case (int) ErrorCode.OperationCanceled:
					return "Операция отменена пользователем";

				case (int) ErrorCode.InternalError:
					return "Внутренняя ошибка";

				case (int) ErrorCode.OperationSucceeded:
					return "Операция завершена успешно";

				default:
					return "Неизвестная ошибка";
			}
		}
	}
}
