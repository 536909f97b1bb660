using System;

namespace IxriVan.Crypto.Xml
{
    /// <summary>
    /// Параметры сигнатуры
    /// </summary>
    [Flags]
    public enum SignatureOptions:uint
    {
        /// <summary>
        /// Создавать простую сигнатуру
        /// </summary>
        SimpleSignature=0,
        /// <summary>
        /// Включать в сигнатуру сертификат
        /// </summary>
        IncludeCertificate=1,
        /// <summary>
        /// Включать в сигнатуру списки отозванных сертификатов
        /// </summary>
        IncludeCrl=2,
        /// <summary>
        /// Включать в сигнатуру штамп времени
        /// </summary>
        IncludeTimeStamp=4,
        /// <summary>
        /// Включать все в сигнатуру
        /// </summary>
        FullSignature=SignatureOptions.IncludeCertificate | SignatureOptions.IncludeCrl | SignatureOptions.IncludeTimeStamp,
        /// <summary>
        /// Не обращатся к репозиториям (офлайн)если есть возможность
        /// </summary>
        OfflineSignature=8,
        /// <summary>
        /// Не показывать сообщения системы(в течение потока)
        /// </summary>
        SilentSignature=16,
    }
}
