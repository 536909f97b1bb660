/*
 * Signs customs documents and feeds the UI through a queue. Sign uses the root element's name to
 * find the signer id, then either signs the document in place or wraps it in a container element
 * with a Declarant. It passes the result to SignedXml as XMLDSig, or as CMS for passenger
 * declarations. Progress and errors go into task_queue as LogMessage tasks, and GetTask hands them
 * out one at a time; the concurrent queue lets one thread add while another removes. The rest are
 * string and download helpers.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Concurrent;
using System.Net;
using System.Xml;
using IxriVan.Crypto;
using IxriVan.Crypto.Seldarex;
using System.Windows.Forms;

namespace IxriVan
{
    internal class SeldarexHelper
    {
        #region Params

        // Список ожидающих задач:
        private static ConcurrentQueue<SeldarexHttpUiTask> task_queue = new ConcurrentQueue<SeldarexHttpUiTask>();

        // Текущие параметры приложения:
        public static AppSettings Settings = new AppSettings();

        // Поток HTTP-сервиса держит его, пока подписывает, таймер главного окна - пока разбирает очередь:
        // под Mono окна обоих потоков читают одно соединение X, и диалог одного не должен открываться,
        // пока другой работает с окном.
        public static readonly object SignLock = new object();

        // для "случайной" отправки запроса:
        private static Random random = new Random();

        #endregion

        #region Sign

        /// <summary>
        /// These are the same strings as the provider names CertificateUtils compares against.
        /// </summary>
        public const string PROV_AVEST_BEL_PRO_TYPE_NAME = "Avest CSP Bel Pro";
        public const string PROV_AVEST_BIGN_TYPE_NAME = "Avest CSP Bign";

        /// <summary>
        /// Искать подписываемый документ (выделить его) в строке, подписать его и записать его в эту же строку.
        /// </summary>
        public static bool Sign(ref string xml)
        {
            // LoadXml throws XmlException on malformed text. Sign has no catch, so that exception
            // and every SeldarexException from error() reach the caller.
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);

            // Only a last child whose qualified name is exactly Signature counts; a prefixed one
            // such as ds:Signature does not.
            XmlNode n = doc.DocumentElement.LastChild;
            if (n != null && n.Name == "Signature")
                error("XML-документ уже подписан");

            // LocalName drops any prefix, so the branches below compare the bare root name.
            string rootNodeName = doc.DocumentElement.LocalName;

            string signerId = null;
            XmlNodeList nlist = null;
            XmlDocument result = null;
            XmlElement to_sign;
            string signedXml = string.Empty;
            string declarantNodeName = null;

            if (rootNodeName == "DocumentRevocationRequest")
            // Отмена 5-й версии: текст в элементе <RequestInfo>
            {
                // GetElementsByTagName matches qualified names anywhere under the root, so
                // prefixed tag names here must use the document's exact prefix. Only the first
                // match is used.
                nlist = doc.DocumentElement.GetElementsByTagName("RequestInfo");
                if (nlist.Count == 0)
                    error("Не удаётся найти элемент <RequestInfo>");
                signerId = nlist[0].Attributes["Id"].Value;
            }
            else if (rootNodeName == "WorkProcessExtract")
            // 31-й формат форм: текст в элементе <report_by:DocumentID>
            {
                nlist = doc.DocumentElement.GetElementsByTagName("report_by:DocumentID");
                if (nlist.Count == 0)
                    error("Не удаётся найти элемент <report_by:DocumentID>");
                n = nlist[0];
                signerId = n.InnerText;
            }
            else if (rootNodeName == "UVD_ZTK")
            // 31-й формат форм: текст в элементе <Declarant> c аттрибутом ID
            {
                nlist = doc.DocumentElement.GetElementsByTagName("Declarant");
                if (nlist.Count == 0)
                    error("Не удаётся найти элемент <Declarant>");
                // GetAttribute returns an empty string for a missing attribute, hence the empty
                // check rather than a null check.
                signerId = (nlist[0] as XmlElement).GetAttribute("ID");
                if (signerId == "")
                    error("Не удаётся найти элемент <Declarant> c аттрибутом ID");
            }
            else if (rootNodeName == "GuaranteeCertificate")
            // Сертификат обеспечения: текст внутри элемента <cat:DocumentID>
            {
                nlist = doc.DocumentElement.GetElementsByTagName("cat:DocumentID");
                if (nlist.Count == 0)
                    error("Сертификат обеспечения: не удаётся найти элемент <cat:DocumentID>");
                signerId = (nlist[0] as XmlElement).InnerText;
                if (signerId == "")
                    error("Сертификат обеспечения: <cat:DocumentID> пустой");
            }
            else if (rootNodeName == "DocumentsArchiveRequest" || rootNodeName == "DocumentsArchiveRequirement")
            // Запрос на получение сведений из фонда электронных документов и их документов-основани или Требование по сведениям из фонда электронных документов
            // Атрибут id элемента <Document> генерируется случайным образом
            {
                nlist = doc.DocumentElement.GetElementsByTagName("Document");
                if (nlist.Count == 0)
                    error("Не удаётся найти элемент <Document>");
                XmlElement document_element = (nlist[0] as XmlElement);
                // The old id is read into signerId before the element gets a fresh uppercase GUID.
                // The old value later becomes the Declarant ID in the wrapper, so the two ids
                // differ.
                signerId = document_element.GetAttribute("id");
                // Генерируем новый 'id'...
                document_element.SetAttribute("id", Guid.NewGuid().ToString().ToUpper());
                if (signerId == "")
                    error("Не удаётся найти элемент <Document> c аттрибутом id");
            }
            else
            // Форма с метаданными (37-ой формат): текст в элементе <csdo:EDocId>
            {
                // cat_ru:DocumentID is tried first, and csdo:EDocId only when there is none.
                nlist = doc.DocumentElement.GetElementsByTagName("cat_ru:DocumentID");
                if (nlist.Count == 0)
                    nlist = doc.DocumentElement.GetElementsByTagName("csdo:EDocId");
                if (nlist.Count == 0)
                    error("Не удаётся найти элемент <csdo:EDocId> либо <cat_ru:DocumentID>");
                n = nlist[0];
                signerId = n.InnerText;
            }

            // An ID of 32 or more characters without hyphens gets four inserted, in GUID form,
            // highest offset first, so the lower offsets still point into the original text.
            // Example: "0123456789abcdef0123456789abcdef" becomes "01234567-89ab-cdef-0123-456789abcdef".
            if (!signerId.Contains("-") && signerId.Length >= 32)
            {
                signerId = signerId.Insert(20, "-").Insert(16, "-").Insert(12, "-").Insert(8, "-");
            }

            // This is queued before signing, so the UI shows the id even if signing then fails.
            AddMessageTask("DocumentID: " + signerId);

            bool signResult;
            string signFormat;

            // These four roots are signed in place: the root is the signed element and its name
            // the container name. For WorkProcessExtract and GuaranteeCertificate, the first child
            // gets ID=signerId unless it already has an ID.
            if (rootNodeName == "DocumentRevocationRequest" ||
                rootNodeName == "WorkProcessExtract" ||
                rootNodeName == "UVD_ZTK" ||
                rootNodeName == "GuaranteeCertificate")
            {
                result = doc;
                to_sign = result.DocumentElement;
                declarantNodeName = rootNodeName;
                if (rootNodeName == "WorkProcessExtract" || rootNodeName == "GuaranteeCertificate")
                {
                    XmlElement root = (result.DocumentElement.FirstChild as XmlElement);
                    if (root.Attributes["ID"] == null)
                        root.SetAttribute("ID", signerId);
                }
            }
            else
            {
                // Every other root is mapped to a container name and wrapped. An unknown root
                // raises an error before any wrapper is built.
                if (rootNodeName == "GoodsDeclaration")
                {
                    nlist = doc.DocumentElement.GetElementsByTagName("casdo:DeclarationKindCode");
                    if (nlist.Count == 0)
                        error("Документ в контейнере GoodsDeclaration не содержит элемента <casdo:DeclarationKindCode>");
                    // Kind code ТТ gives TD. Otherwise any cacdo:GDCChangeDetails element gives
                    // KDT, and its absence gives DT.
                    n = nlist[0];
                    // ТТ:
                    if (n.InnerText == "ТТ")
                    {
                        declarantNodeName = "TD";
                    }
                    else
                    {
                        nlist = doc.DocumentElement.GetElementsByTagName("cacdo:GDCChangeDetails");
                        // KDT:
                        if (nlist.Count > 0)
                        {
                            declarantNodeName = "KDT";
                        }
                        // DT:
                        else
                        {
                            declarantNodeName = "DT";
                        }
                    }

                }
                else if (rootNodeName == "TransitDeclaration")
                    declarantNodeName = "TD";
                else if (rootNodeName == "Stat_CU")
                    declarantNodeName = "SD";
                else if (rootNodeName == "GoodsDeclarationCorrection")
                    declarantNodeName = "KDT";
                else if (rootNodeName == "CustomsValueDeclaration")
                {
                    // Form code 1 or 2 picks DTC1 or DTC2. Any other text, even with surrounding
                    // whitespace, is rejected.
                    nlist = doc.DocumentElement.GetElementsByTagName("casdo:CVDFormCode");
                    if (nlist.Count == 0)
                        error("Документ в контейнере CustomsValueDeclaration не содержит элемента <casdo:CVDFormCode>");
                    n = nlist[0];
                    if (n.InnerText == "1")
                        declarantNodeName = "DTC1";
                    else if (n.InnerText == "2")
                        declarantNodeName = "DTC2";
                    else
                        error("Неподдерживаемое значение элемента <casdo:CVDFormCode>");
                }
                else if (rootNodeName == "AutoPreliminaryInformation")
                    declarantNodeName = "PI";
                else if (rootNodeName == "ExpressCargoDeclaration")
                    declarantNodeName = "DTEG";
                else if (rootNodeName == "GoodsReleaseApplication")
                    declarantNodeName = "ZVT";
                else if (rootNodeName == "DocumentsArchiveRequest" || rootNodeName == "DocumentsArchiveRequirement")
                    declarantNodeName = "PD";
                else if (rootNodeName == "PassengerDeclaration")
                    declarantNodeName = "PTD";


                else
                    error("Неподдерживаемый тип документа: " + rootNodeName);

                // Builds a new document: a declaration, then <Name><Declarant ID=signerId> holding
                // a deep copy of the original root. E.g. a DT declaration becomes <DT><Declarant
                // ID="..."><GoodsDeclaration .../></Declarant></DT>.
                result = new XmlDocument();
                result.AppendChild(
                    result.CreateXmlDeclaration("1.0", "UTF-8", null)
                    );

                to_sign = result.CreateElement(declarantNodeName);
                result.AppendChild(to_sign);

                XmlElement x = result.CreateElement("Declarant");
                x.SetAttribute("ID", signerId);
                to_sign.AppendChild(x);
                x.AppendChild(result.ImportNode(doc.DocumentElement, true));
            }

            // The comment is appended before signing, so it is part of the signed content.
            to_sign.AppendChild(
                result.CreateComment("Подписано при помощи IxriVan v" + Application.ProductVersion));

            signResult = false;
            signFormat = "UNKNOWN";

            // Asn1:
            if (declarantNodeName == "PTD")
            {
                signFormat = "ASN.1";
                signResult = Crypto.SignedXml.SignAsn1(result.OuterXml, out signedXml);
            }
            // Xml:
            else
            {
                // Only signerId is referenced. FullSignature is passed through as the flags.
                string[] references = new string[] { signerId };
                signFormat = "XMLDSig";
                // The certificate is chosen through dialogs inside SignXml.
                signResult = Crypto.SignedXml.SignXml(result, null, references, (uint) Crypto.Xml.SignatureOptions.FullSignature, out signedXml);
            }

            // On failure xml keeps its original text. The reason has already been queued as a
            // message by SignXml or SignAsn1.
            if (signResult)
            {
                AddMessageTask("Сформирована цифровая подпись (формат " + signFormat + ", тег-контейнер <" + declarantNodeName + ">)");
                xml = signedXml;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Always throws SeldarexException, so no statement after a call to error() runs.
        /// </summary>
        private static void error(string message)
        {
            throw new SeldarexException(message);
        }

        #endregion

        #region tasks for browser

        public static void AddTask(SeldarexHttpUiTask task)
        {
            task_queue.Enqueue(task);
        }

        public static SeldarexHttpUiTask GetTask()
        {
            // IsEmpty is only a quick exit. TryDequeue can still fail if another consumer took the
            // last item in the meantime, which also yields null.
            if (task_queue.IsEmpty)
                return null;
            
            SeldarexHttpUiTask task = null;
            if (task_queue.TryDequeue(out task))
                return task;

            return null;
        }

        public static void AddMessageTask(string aMessage)
        {
            AddTask(new SeldarexHttpUiTask()
            {
                Kind = UiTaskKind.LogMessage,
                Message = aMessage,
            });
        }

        #endregion

        #region extensions

        /// <summary>
        /// Repairs text whose UTF-8 bytes were read in the system code page. Encoding.Default turns
        /// the characters back into those bytes, which are then decoded as UTF-8. This round-trips
        /// only when Encoding.Default matches the code page that produced the text; invalid UTF-8
        /// sequences become replacement characters.
        /// </summary>
        public static string fromUtf8(string utf8String)
        {
            Byte[] utf8Bytes = System.Text.Encoding.Default.GetBytes(utf8String);
            Byte[] bytes = System.Text.Encoding.Convert(System.Text.Encoding.UTF8, System.Text.Encoding.Unicode, utf8Bytes);
            string result = System.Text.Encoding.Unicode.GetString(bytes);

            return result;
        }

        /// <summary>
        /// Загрузка файла по URL`у
        /// </summary>
        public static string DownloadFile(string url)
        {
            // чтобы получить новый файл, при запросе к URL`у добавим параметр с "уникальным" значением - номер
            url += (url.Contains("?") ? "&" : "?") + "random=" + random.Next().ToString();

            // The random parameter above follows "&" when the URL already has a query, and "?"
            // otherwise. ServicePointManager is static, so this protocol setting applies to every
            // later request in the process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            WebRequest Request = WebRequest.Create(url);
            string Contents = string.Empty;

            // GetResponse throws WebException on HTTP errors or failed connections, and it reaches
            // the caller. StreamReader decodes as UTF-8 with BOM detection, ignoring any charset
            // the server sends.
            using (WebResponse Res = Request.GetResponse())
            using (Stream StreamRes = Res.GetResponseStream())
            using (StreamReader Reader = new StreamReader(StreamRes))
            {
                Contents = Reader.ReadToEnd();
            }

            return Contents;
        }

        /// <summary>
        /// Encodes the UTF-8 bytes as Base64 and reverses the character order. E.g. "abc" gives
        /// "YWJj", which is returned as "jJWY".
        /// </summary>
        public static string ToReversedBase64(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            var base64text = Convert.ToBase64String(bytes).ToCharArray();
            Array.Reverse(base64text);
            var newText = new string(base64text);
            return newText;
        }

        /// <summary>
        /// Inverse of ToReversedBase64. Input that is not reversed Base64 makes FromBase64String throw
        /// FormatException.
        /// </summary>
        public static string FromReversedBase64(string text)
        {
            // Reverses back to ordinary Base64 before decoding, e.g. "jJWY" becomes "YWJj" and
            // then "abc".
            var base64text = text.ToCharArray();
            Array.Reverse(base64text);
            byte[] bytes = Convert.FromBase64String(new string(base64text));
            var newText = Encoding.UTF8.GetString(bytes);
            return newText;
        }

        #endregion

    }
}
