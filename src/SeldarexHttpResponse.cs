/*
 * Builds the JSON bodies returned by the local HTTP endpoints. Each request path has a subclass:
 * its constructor captures the query parameters, and its BuildResponse fills in fields or queues
 * work. GetJsonResponse runs BuildResponse, turns any exception into an error state, then
 * serialises the object. Responses that return signed XML go through WriteSignedXml, which signs
 * under a shared lock. Requests that save a signed file are not signed here; they are handed to
 * SeldarexHelper.AddTask as a UI task.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;

namespace IxriVan
{
    /// <summary>
    /// Message and Success are always serialised and start in the success state, so a subclass that
    /// sets neither reports success.
    /// </summary>
    [DataContract]
    abstract class SeldarexHttpResponseBase
    {
        [DataMember]
        protected String Message = "OK";
        [DataMember]
        protected Boolean Success = true;
        /// <summary>
        /// Holds the query values, filled once in the constructor. Indexing a missing key throws
        /// KeyNotFoundException, which the caller's try block turns into an error.
        /// </summary>
        protected Dictionary<String, String> parameters;

        public SeldarexHttpResponseBase(NameValueCollection aParameters)
        {
            this.parameters = new Dictionary<string, string>(aParameters.Count);
            // Null keys are skipped because a Dictionary cannot hold a null key. Each value passes
            // through fromUtf8 before it is stored.
            foreach (String lKey in aParameters.Keys)
                if (lKey != null)
                {
                    this.parameters.Add(lKey, SeldarexHelper.fromUtf8(aParameters[lKey]));
                }
        }

        internal String GetJsonResponse()
        {
            try
            {
                // Any exception from the subclass is logged through AddMessageTask and replaced by
                // a generic error state, so a failure in BuildResponse still produces a JSON body.
                BuildResponse();
            }
            catch (Exception ex)
            {
                SeldarexHelper.AddMessageTask("Ошибка при обработке запроса. Подробности (" + ex.GetType().Name + "): " + ex.Message);
                SetError("Ошибка. Смотрите сообщение в IxriVan");
            }
            // The serializer is built for the runtime type, so the subclass's own members, such as
            // SignedXml or Version, are written alongside Message and Success. Protected and
            // private fields are included because they carry DataMember.
            var jsonSer = new DataContractJsonSerializer(this.GetType());
            MemoryStream aStream = new MemoryStream();
            jsonSer.WriteObject(aStream, this);
            // The stream is rewound so the reader starts at the first byte of the JSON, not at the
            // end.
            aStream.Position = 0;
            StreamReader jsonTxt = new StreamReader(aStream);
            return jsonTxt.ReadToEnd();
        }

        protected abstract void BuildResponse();

        protected void SetError(String aMessage)
        {
            Success = false;
            Message = aMessage;
        }

        protected void SetSuccess()
        {
            Success = true;
            Message = "OK";
        }
    }

    [DataContract]
    abstract class SeldarexHttpResponseSignedXmlBase : SeldarexHttpResponseBase
    {
        [DataMember]
        public String SignedXml;

        public SeldarexHttpResponseSignedXmlBase(NameValueCollection aParameters) : base(aParameters) { }

        /// <summary>
        /// The error state is set first, so every path that never reaches SetSuccess keeps the
        /// failure message: Sign returning false, or any exception. Sign runs under SignLock, so
        /// callers that share the lock sign one at a time, and it replaces xml with the signed text
        /// through ref.
        /// </summary>
        protected void WriteSignedXml(String xml)
        {
            SetError("Не удалось подписать XML-файл. Смотрите сообщения в IxriVan.");
            try
            {
                lock (SeldarexHelper.SignLock)
                    if (SeldarexHelper.Sign(ref xml))
                    {
                        SignedXml = xml;
                        SetSuccess();
                        SeldarexHelper.AddMessageTask("Отправка подписанного XML назад в Систему SELDAREX");
                    }
            }
            catch (SeldarexException ex)
            {
                // Neither catch rethrows, so the error set at the start stands. The message
                // depends on the exception: a SeldarexException logs only its message, and any
                // other exception logs a longer text with its type name.
                SeldarexHelper.AddMessageTask("Ошибка при вычислении цифровой подписи. Подробности (SeldarexException): " + ex.Message);
            }
            catch (Exception ex)
            {
                SeldarexHelper.AddMessageTask("Ошибка при вычислении цифровой подписи. Возможно, не вставлен ключ для цифровой подписи или не установлено ПО Avest. Подробности (" + ex.GetType().Name + "): " + ex.Message);
            }


        }
    }

    [DataContract]
    class SeldarexHttpResponseR4 : SeldarexHttpResponseSignedXmlBase
    {
        HttpListenerRequest request;
        public SeldarexHttpResponseR4(HttpListenerRequest aRequest) : base(aRequest.QueryString)
        {
            this.request = aRequest;
        }

        protected override void BuildResponse()
        {
            // Starting from an empty instance matters: if the body fails to parse, xml stays null,
            // nothing further runs, and the error set in the catch remains.
            var requestR4 = new SeldarexHttpRequestR4();
            var jsonSer = new DataContractJsonSerializer(requestR4.GetType());
            try
            {
                requestR4 = jsonSer.ReadObject(request.InputStream) as SeldarexHttpRequestR4;
            }
            catch (Exception e1)
            {
                SeldarexHelper.AddMessageTask("Ошибка разбора данных. Подробности " + e1.GetType().Name + ": " + e1.Message);
                SetError("Ошибка. Смотрите сообщение в IxriVan");
            }

            // SELDAREX wants to sign data (that contains adequate xml, presumably)
            if (requestR4.xml != null)
            {
                // data is signed and returned back
                if (requestR4.filename == null || requestR4.filename == "")
                {
                    // A null or empty filename means the XML is signed now and returned as
                    // SignedXml. Otherwise a SignAndSave UI task is queued, and the response
                    // reports the default success without waiting for it. If xml is absent, the
                    // response also stays at default success.
                    WriteSignedXml(requestR4.xml);
                }
                else
                {
                    // data is signed and then saved to a file, according to requested filename
                    SeldarexHelper.AddTask(new SeldarexHttpUiTask { Xml = requestR4.xml, Filename = requestR4.filename, Kind = UiTaskKind.SignAndSave });
                }
                
            }
        }
    }

    /// <summary>
    /// Shape of the JSON body posted to /r4. xml is the text to sign, and a non-empty filename asks
    /// for the signed result to be saved rather than returned.
    /// </summary>
    [DataContract]
    class SeldarexHttpRequestR4
    {
        [DataMember]
        public String xml;

        [DataMember]
        public String filename;
    }


    /// <summary>
    /// /r3?url={url} — подписать файл, расположенный по адресу {url}
    /// <br/><code>{url}</code> — относительный или абсолютный адрес файла для подписания, например
    /// http://localhost:24587/SELDAREXExt/imp_system/26171006131903_act_44.Cws
    /// <br/><br/>
    /// Пример:
    /// <br/>
    /// <code>GET http://localhost:24587/r3?url=http://localhost:24587/SELDAREXExt/imp_system/26171006131903_act_44.Cws</code>
    /// <br/>
    /// Ответ:
    /// <br/>
    /// <code>{ "Success" : true, "Message" : "OK", "SignedXml" : "..." }</code>
    /// </summary>
    [DataContract]
    class SeldarexHttpResponseR3 : SeldarexHttpResponseSignedXmlBase
    {
        public String FileGuid;

        public SeldarexHttpResponseR3(NameValueCollection aParameters) : base(aParameters) { }

        protected override void BuildResponse()
        {
            String xml = null;
            try
            {
                // A missing url key and a failed download both land in the catch. It logs the url
                // when one is present and sets the error, and xml is reset to null so signing is
                // skipped.
                xml = SeldarexHelper.DownloadFile(parameters["url"]);
                SeldarexHelper.AddMessageTask("Скачивание XML-файла из Системы SELDAREX завершено");
            }
            catch (Exception ex)
            {
                SeldarexHelper.AddMessageTask("Ошибка при получении XML-файла из Системы SELDAREX (url: " + (parameters.ContainsKey("url") ? parameters["url"] : "") + "). Подробности " + ex.GetType().Name + ": " + ex.Message);
                xml = null;
                SetError("Ошибка. Смотрите сообщение в IxriVan");
            }

            if (xml!=null)
            {
                WriteSignedXml(xml);
            }
        }
    }

    /// <summary>
    /// /r1?url={url}&amp;filename={filename} — подписать файл, расположенный по адресу {url}, 
    /// и сохранить подписанный файл с именем, включающим {filename}
    /// <br/><code>{url}</code> — относительный или абсолютный адрес файла для подписания, например
    /// http://localhost:24587/SELDAREXExt/imp_system/26171006131903_act_44.Cws
    /// <br/><code>{filename}</code> — базовый адрес файла, в который будет сохранён подписанный файл. На него будут
    /// налпожены механизмы избежания подмены существующих файлом и определения формата. Например:
    /// <br/>
    /// http://localhost:24587/SELDAREXExt/export/01010022362109_act001_13.Cws
    /// <br/><br/>
    /// Пример:
    /// <br/>
    /// <code>GET http://localhost:24587/r1?url=http%3A%2F%2Flocalhost%3A24587%2FTWSExt%2Fimp_system%2F26171006131903_act_44.Cws&amp;filename=http%3A%2F%2Flocalhost%3A24587%2FTWSExt%2Fexport%2F01010022362109_act001_13.Cws</code>
    /// </summary>
    [DataContract]
    class SeldarexHttpResponseR1 : SeldarexHttpResponseBase
    {
        public SeldarexHttpResponseR1(NameValueCollection aParameters) : base(aParameters) { }

        protected override void BuildResponse()
        {
            // Only queues a SignAndSave task, and the response returns at once with the default
            // success. A missing url or filename key throws here, and GetJsonResponse reports an
            // error instead.
            SeldarexHelper.AddTask(new SeldarexHttpUiTask
                                  {
                                      XmlUrl = parameters["url"],
                                      Filename = parameters["filename"],
                                      Kind = UiTaskKind.SignAndSave
                                  });
        }
    }

    /// <summary>
    /// /r0 — получить версию IxriVan
    /// <br/><br/>
    /// Пример:
    /// <br/>
    /// <code>GET http://localhost:24587/r0</code>
    /// <br/>
    /// Ответ:
    /// <br/>
    /// <code>{ "Success" : true, "Message" : "OK", "Version" : 2 }</code>
    /// </summary>
    [DataContract]
    class SeldarexHttpResponseR0 : SeldarexHttpResponseBase
    {
        [DataMember]
        private int Version;

        public SeldarexHttpResponseR0(NameValueCollection aParameters) : base(aParameters) { }

        protected override void BuildResponse()
        {
            String[] vers = Application.ProductVersion.Split('.');
            int n = 1;
            if (vers.Length > 1)
            {
                int.TryParse(vers[1], out n);
            }
            Version = n;
        }
    }
}
