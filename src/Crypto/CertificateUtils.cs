/*
 * Finds Avest Bign keys and their certificates, and maps a certificate's key algorithm OID to XML
 * signature and digest URIs. MtGetValidCertificate drives the interactive path. It sets
 * AvCSP.seldarexProvider from the cached provider list, lists containers and lets the user pick
 * one. It then opens that container's key through GetPrivateKey(string) and looks up the
 * certificate by subject key identifier through FindCertificate. The provider is shared static
 * state and is assigned first, before containers are listed or a key is opened. VerifyCertificate
 * builds an X509Chain and turns a failed build into an ErrorCode value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using IxriVan.Crypto.Avest;
using IxriVan.Crypto.CryptoAPI;
using IxriVan.Crypto.Seldarex;
using IxriVan.Crypto.Xml;

namespace IxriVan.Crypto
{
	/// <summary>
	/// Key and certificate lookup for the Avest providers. MtGetValidCertificate also chooses the
	/// provider stored in AvCSP.seldarexProvider.
	/// </summary>
	public static class CertificateUtils
	{
        
        /// <summary>
        /// Avest providers found on the first MtGetKnownProvidersList call. The list is kept for
        /// the rest of the process, so a provider installed afterwards is not picked up.
        /// </summary>
        private static List<MtCspProvider> known_providers_list;

		/// <summary>
		/// Wraps the certificate's public key in Bign_AvCSP only when its key algorithm is the OID
		/// that GetSignatureMethod maps to bign-with-hbelt. Any other algorithm gives null.
		/// </summary>
		internal static AsymmetricAlgorithm GetPublicKey(X509Certificate2 certificate)
		{
			string keyAlgorithm = certificate.GetKeyAlgorithm();
            if (keyAlgorithm == "1.2.112.0.2.0.34.101.45.2.1")
            {
                return Bign_AvCSP.Create(certificate.PublicKey);
            }
			return null;
		}

		/// <summary>
		/// Opens a Bign key by serial number only for the bign-with-hbelt signature URI. The STB
		/// 1176 URI and any other method give null.
		/// </summary>
		internal static AsymmetricAlgorithm GetPrivateKey(string signatureMethod, string serialNumber)
		{
            if (signatureMethod == "http://www.w3.org/2001/04/xmldsig-more#bign-with-hbelt")
            {
                return new Bign_AvCSP(serialNumber);
            }
			return null;
		}

		/// <summary>
		/// Uses the same OID test as GetPublicKey. The key is built by passing
		/// Utils.GetPrivateKey's result for the certificate to the Bign_AvCSP constructor.
		/// </summary>
		internal static AsymmetricAlgorithm GetPrivateKey(X509Certificate2 certificate)
		{
			string keyAlgorithm = certificate.GetKeyAlgorithm();
            if (keyAlgorithm == "1.2.112.0.2.0.34.101.45.2.1")
            {
                return new Bign_AvCSP(Utils.GetPrivateKey(certificate));
            }
			return null;
		}

		/// <summary>
		/// Maps a key back to its certificate by searching the Bign key's public key id as a
		/// subject key identifier. A null key or any other key type gives null, so the null from a
		/// cancelled GetPrivateKey passes straight through.
		/// </summary>
		internal static X509Certificate2 GetCertificate(AsymmetricAlgorithm key)
		{
            if (key is Bign_AvCSP)
            {
                Bign_AvCSP bignKey = key as Bign_AvCSP;
                return FindCertificate(X509FindType.FindBySubjectKeyIdentifier, bignKey.GetPublicKeyId(), true);
            }
			return null;
		}

		/// <summary>
		/// An empty name makes GetPrivateKey(string) use the parameterless Bign_AvCSP constructor,
		/// which opens the default container.
		/// </summary>
		internal static AsymmetricAlgorithm GetPrivateKey()
		{
			return GetPrivateKey("");
		}

		/// <summary>
		/// Keeps trying to open the container until it succeeds or the user cancels. Any exception
		/// from the constructor shows the Retry/Cancel warning. Retry tries again with the same
		/// name; Cancel returns null.
		/// </summary>
		internal static AsymmetricAlgorithm GetPrivateKey(string containerName)
		{
			do
			{
				try
				{
					return string.IsNullOrEmpty(containerName)
						? new Bign_AvCSP()
						: new Bign_AvCSP(containerName, true);
				}
				catch
				{
					if (
						MessageBox.Show(Form.ActiveForm, "Вставлен неверный носитель, либо носитель отсутствует.",
						                "Предупреждение", MessageBoxButtons.RetryCancel,
						                MessageBoxIcon.Exclamation) == DialogResult.Cancel)
						break;
				}
			} while (true);
			return null;
		}

		public static X509Certificate2 GetCertificate(string keyId)
		{
			// An empty or null id opens the default container, takes its certificate and disposes
			// the key afterwards. A cancelled dialog gives a null key, and GetCertificate turns
			// that into null.
			if (string.IsNullOrEmpty(keyId))
			{
				using (AsymmetricAlgorithm key = GetPrivateKey())
					return GetCertificate(key);
			}
			// Exactly 40 characters once spaces are removed are read as a subject key identifier.
			// The original string, spaces included, is what gets searched.
			if (keyId.Replace(" ", "").Length == 40)
			{
				return FindCertificate(X509FindType.FindBySubjectKeyIdentifier, keyId, true);
			}
			// Any other id is matched inside the subject name, e.g. "12345" searches for
			// "SERIALNUMBER=12345".
			return FindCertificate(X509FindType.FindBySubjectName, "SERIALNUMBER=" + keyId, true);
		}

        /// <summary>
        /// Picks the provider, then the container, then its certificate, showing dialogs along the
        /// way. Returns null whenever the user cancels or nothing fits. AvCSP.seldarexProvider is
        /// changed even when null is returned.
        /// </summary>
        public static X509Certificate2 MtGetValidCertificate()
        {
            // Устанавливаем CSP в зависимости от текущих настроек:
            AvCSP.seldarexProvider = new MtCspProvider()
            {
                ProviderName = "",
                ProviderType = 0,
            };

            // PROV_AVBIGN means Bign, and any other value means Bel Pro. These names must
            // match the PROV_AVEST_* constants in SeldarexHelper.
            string selTypeName = SeldarexHelper.Settings.PreferredProvider == AppSettings.PROV_AVBIGN ?
                            "Avest CSP Bign" : "Avest CSP Bel Pro";
            // Перебираем все CSP с подходящими типами провайдеров:
            foreach (MtCspProvider provider in MtGetKnownProvidersList())
            {
                // An exact name match with the preferred provider wins. If none matches,
                // ProviderType stays at the 0 assigned above, which the next check reads as "no
                // provider chosen".
                if (provider.ProviderName == selTypeName)
                {
                    AvCSP.seldarexProvider = provider;
                    break;
                }
            }
            // если CSP не был выбран, используем любой другой доступный
            if (AvCSP.seldarexProvider.ProviderType == 0)
            {
                foreach (MtCspProvider provider in MtGetKnownProvidersList())
                {
                    // The cached list holds only these two names, so this takes its first entry
                    // whenever the list is not empty.
                    if (provider.ProviderName == "Avest CSP Bign" || provider.ProviderName == "Avest CSP Bel Pro")
                    {
                        AvCSP.seldarexProvider = provider;
                        break;
                    }
                }
            }
            // если и это не сработало - сообщаем об ошибке
            if (AvCSP.seldarexProvider.ProviderType == 0)
            {
                // Reached only when the cached list is empty. seldarexProvider is left holding the
                // empty placeholder.
                MessageBox.Show(Form.ActiveForm, "Не найдены поддерживаемы криптопровайдеры. Установите Avest CSP Bel Pro либо Avest CSP Bign.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }

            // Выбираем контейнер, с которым будем работать:
            List<string> containerList;
            // Containers are listed only after a provider has been assigned above. An empty list
            // shows Retry/Cancel: Retry lists again, Cancel returns null.
            do
            {
                // Получение списка контейнеров соответствующего типа:
                containerList = Utils.GetContainersList(AvCSP.StaticProv);

                if (containerList.Count == 0)
                {
                    if (MessageBox.Show(Form.ActiveForm, "Вставлен неверный носитель, либо носитель отсутствует.", "Предупреждение", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) == DialogResult.Cancel)
                        return null;
                }
                else
                    break;
            } while (true);

            string selectedContainerName = "";
            // A single container is used without asking. Two or more open ContainerSelectForm, and
            // closing it with anything but OK returns null.
            if (containerList.Count == 1)
                selectedContainerName = containerList[0];
            else
            {
                ContainerSelectForm containerSelectForm = new ContainerSelectForm();
                foreach (string container in containerList)
                {
                    containerSelectForm.lbContainers.Items.Add(container);
                }
                if (containerSelectForm.ShowDialog(Form.ActiveForm) == DialogResult.OK)
                {
                    selectedContainerName = containerSelectForm.lbContainers.SelectedItem.ToString();
                }
                else
                    return null;
            }

            X509Certificate2 cert;
            // Opening the key can show its own Retry/Cancel dialog. A cancel there yields a null
            // key, GetCertificate returns null, and the not-found message below appears. The key
            // is disposed once the lookup is done.
            using (AsymmetricAlgorithm key = GetPrivateKey(selectedContainerName))
                cert = GetCertificate(key);
            if (cert == null)
            {
                MessageBox.Show(Form.ActiveForm, String.Format("Сертификат, ассоциированный с криптоконтейнером \"{0}\", не найден. Проверьте настройки ПО Avest в программе \"Персональный менеджер сертификатов\".", selectedContainerName), "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }

            // Both bounds are exclusive and compared with local time, which is what NotAfter and
            // NotBefore return. A certificate is accepted only at a moment strictly inside its
            // period; otherwise the period is shown and null is returned.
            if (cert.NotAfter.CompareTo(DateTime.Now) > 0)
            {
                if (cert.NotBefore.CompareTo(DateTime.Now) < 0)
                {
                    return cert;
                }
            }
            MessageBox.Show(Form.ActiveForm, String.Format("Сертификат, ассоциированный с контейнером \"{0}\", действителен только с {1} по {2}.", selectedContainerName, cert.NotBefore.ToString(), cert.NotAfter.ToString()), "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return null;
        }

        /// <summary>
        /// Builds the cache on first use by keeping only the two Avest names, matched exactly, from
        /// Utils.ListAllProviders. Later calls return the same list instance, so any change a
        /// caller makes to it persists.
        /// </summary>
        public static List<MtCspProvider> MtGetKnownProvidersList()
        {
            if (known_providers_list == null)
            {
                known_providers_list = new List<MtCspProvider>();
                // Перебираем все доступные CSP, ищем из типов тот, который нужен в нашем приложении:
                foreach (MtCspProvider provider in Utils.ListAllProviders())
                {
                    if (provider.ProviderName == "Avest CSP Bign" || provider.ProviderName == "Avest CSP Bel Pro")
                    {
                        known_providers_list.Add(provider);
                    }
                }
            }
            return known_providers_list;
        }

        /// <summary>
        /// Maps the key algorithm OID to the XMLDSig signature URI. Only two OIDs are known; any
        /// other gives null.
        /// </summary>
        internal static string GetSignatureMethod(X509Certificate2 certificate)
        {
            string keyAlgorithm = certificate.GetKeyAlgorithm();
            switch (keyAlgorithm)
            {
                case "1.2.16985.1.1.2.1":
                    return "http://www.w3.org/2001/04/xmldsig-more#STB1176199-STB1176299";
                case "1.2.112.0.2.0.34.101.45.2.1":
                    return "http://www.w3.org/2001/04/xmldsig-more#bign-with-hbelt";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns the digest URI for the same two OIDs as GetSignatureMethod, and null otherwise.
        /// </summary>
        internal static string GetDigestMethod(X509Certificate2 certificate)
        {
            string keyAlgorithm = certificate.GetKeyAlgorithm();
            switch (keyAlgorithm)
            {
                case "1.2.16985.1.1.2.1":
                    return "http://www.w3.org/2001/04/xmldsig-more#STB1176199";
                case "1.2.112.0.2.0.34.101.45.2.1":
                    return "http://www.w3.org/2001/04/xmldsig-more#hbelt";
                default:
                    return null;
            }
        }

		/// <summary>
		/// Searches the current user's personal store, which the parameterless X509Store opens. In
		/// both branches a certificate is returned only when exactly one entry matches; none or
		/// several give null.
		/// </summary>
		internal static X509Certificate2 FindCertificate(X509FindType findType, object findValue, bool validOnly)
		{
			X509Store store = new X509Store();
			try
			{
				store.Open(OpenFlags.ReadOnly);
				// Find is asked for every match, not only time-valid ones.
				X509Certificate2Collection findCertificates =
					store.Certificates.Find(findType, findValue, false);
				if (!validOnly)
				{
					return findCertificates.Count == 1 ? findCertificates[0] : null;
				}
				X509Certificate2Collection foundCertificates = new X509Certificate2Collection();
				foreach (X509Certificate2 certificate in findCertificates)
				{
					foundCertificates.Add(certificate);
				}
				return foundCertificates.Count == 1 ? foundCertificates[0] : null;
			}
			finally
			{
				// Closing in finally also runs when Open or Find throws.
				store.Close();
			}
		}

		/// <summary>
		/// Builds a chain and returns an ErrorCode as int. A time of DateTime.MinValue means
		/// current UTC. Without CheckRevocation no revocation check is made. With it, OfflineVerify
		/// selects Offline and otherwise Online is used, e.g. CheckRevocation|OfflineVerify gives
		/// Offline.
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		internal static int VerifyCertificate(X509Certificate2 certificate, DateTime time, VerifyOptions options)
		{
			Log.Info("Вызов VerifyCertificate.");

			X509Chain chain = new X509Chain();
			chain.ChainPolicy.VerificationTime = time == DateTime.MinValue ? DateTime.UtcNow : time;
			if ((options & VerifyOptions.CheckRevocation) == 0)
			{
				Log.Info("Проверка статуса отзыва не произведена.");

				chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
			}
			else if ((options & VerifyOptions.OfflineVerify) != 0)
			{
				chain.ChainPolicy.RevocationMode = X509RevocationMode.Offline;
			}
			else
			{
				chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
			}
			if (!chain.Build(certificate))
			{
				// Every case returns, so after a failed build only the first entry of ChainStatus
				// decides the result.
				foreach (X509ChainStatus chainStatus in chain.ChainStatus)
				{
					Log.Info("Статус отзыва сертификата: {0}", chainStatus.Status);
					switch (chainStatus.Status)
					{
						case X509ChainStatusFlags.UntrustedRoot:
							{
								return (int) ErrorCode.RootCACertificateNotFound;
							}
						case X509ChainStatusFlags.RevocationStatusUnknown:
							{
								return (int) ErrorCode.RevokationStatusIsUnknown;
							}
						case X509ChainStatusFlags.PartialChain:
							{
								return (int) ErrorCode.CACertificateNotFound;
							}
						case X509ChainStatusFlags.NotTimeValid:
							{
								return (int) ErrorCode.CertificateExpired;
							}
						case X509ChainStatusFlags.Revoked:
							{
								return (int) ErrorCode.CertificateRevoked;
							}
						case X509ChainStatusFlags.NotSignatureValid:
							{
								return (int) ErrorCode.CertificateHasInvalidSignature;
							}
						default:
							{
								Log.Error("Неожиданный статус отзыва сертификата: {0}", chainStatus.Status);
								return (int) ErrorCode.InternalError;
							}
					}
				}
			}
			return (int) ErrorCode.OperationSucceeded;
		}
	}
}
