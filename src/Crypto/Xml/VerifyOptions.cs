using System;

namespace IxriVan.Crypto.Xml
{
    /// <summary>
    /// Параметры проверки сигнатуры
    /// </summary>
    [Flags]
    public enum VerifyOptions:uint
    {
        /// <summary>
        /// Только проверить сигнатуру
        /// </summary>
        SignatureOnly=0,
        /// <summary>
        /// Проверить цепочку сертификатов
        /// </summary>
        CheckCertificate=1,
        /// <summary>
        /// Проверять отзыв сертификата
        /// </summary>
        CheckRevocation=2,
        /// <summary>
        /// Полная проверка сигнатуры
        /// </summary>
        FullVerify=CheckCertificate | CheckRevocation | 4,
        /// <summary>
        /// Не обращатся к репозиториям (офлайн)если есть возможность
        /// </summary>
        OfflineVerify=8,
        /// <summary>
        /// Не показывать сообщения системы(в течение потока)
        /// </summary>
        SilentVerify=16,
    }
}
