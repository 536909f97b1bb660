/*
 * xUnit collection fixture shared by every class in the program collection: it is built once
 * before their tests run and disposed after the last one. Its static helpers send HTTP requests to
 * the service, decode its JSON answers, build JSON bodies and drain the shared task queue. Answer
 * lists the fields that a service reply may carry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace IxriVan.Tests
{
    /// <summary>
    /// Носитель заглушки с одним контейнером во временной папке, его сертификат в хранилище MY
    /// и тестовый УЦ в доверенных (временный XDG_CONFIG_HOME), и запущенный HTTP-сервис программы.
    /// </summary>
    public sealed class ProgramFixture : IDisposable
    {
        public const string Subject = "Иванов Иван";
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "ixrivan-tests-" + Guid.NewGuid().ToString("N"));
        public readonly X509Certificate2 Certificate;
        private readonly SeldarexHttpServer server = new SeldarexHttpServer();

        public ProgramFixture()
        {
            // Set before anything else, so the mktoken processes started later, which inherit this
            // environment, and anything in this process that reads these variables work inside
            // Folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Folder, "config"));
            Environment.SetEnvironmentVariable("AVEST_TOKEN_DIR", Path.Combine(Folder, "token"));
            MakeContainer("user1");
            // mktoken leaves the certificate in Folder as name.cer, next to ca.cer for the issuing
            // CA.
            Certificate = new X509Certificate2(Path.Combine(Folder, "user1.cer"));
            // The parameterless X509Store opens the current user's MY store.
            AddToStore(new X509Store(), Certificate);
            AddToStore(new X509Store(StoreName.Root, StoreLocation.CurrentUser), new X509Certificate2(Path.Combine(Folder, "ca.cer")));
            server.Start();
        }

        /// <summary>
        /// Контейнер на носителе и его сертификат (в Folder) от mktoken.
        /// </summary>
        public void MakeContainer(string name)
        {
            // The arguments are the container name, a subject with Subject as CN, -1, 365 and the
            // output folder.
            var tool = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mktoken"),
                name + " \"/CN=" + Subject + "/serialNumber=BY1234567\" -1 365 " + Folder) { UseShellExecute = false };
            using (Process process = Process.Start(tool))
            {
                process.WaitForExit();
                // A non-zero exit code fails the calling test or the fixture constructor.
                Assert.Equal(0, process.ExitCode);
            }
        }

        private static void AddToStore(X509Store store, X509Certificate2 certificate)
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);
            store.Close();
        }

        public void Dispose()
        {
            server.Stop();
            // A single recursive delete removes the token, the certificates and the config.
            Directory.Delete(Folder, true);
        }

        /// <summary>
        /// Забирает из очереди все задачи, накопленные к этому моменту.
        /// </summary>
        internal static List<SeldarexHttpUiTask> Drain()
        {
            var tasks = new List<SeldarexHttpUiTask>();
            SeldarexHttpUiTask task;
            while ((task = SeldarexHelper.GetTask()) != null)
                tasks.Add(task);
            return tasks;
        }

        public static HttpWebResponse Request(string method, string path, string body = null)
        {
            var request = (HttpWebRequest)WebRequest.Create("http://localhost:24587" + path);
            request.Method = method;
            if (body != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(body);
                request.ContentType = "application/json";
                using (Stream stream = request.GetRequestStream())
                    stream.Write(data, 0, data.Length);
            }
            try
            {
                // GetResponse throws on 4xx and 5xx; the filter returns those responses too so
                // that tests can check a 404, while a failure with no response still throws.
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                return (HttpWebResponse)ex.Response;
            }
        }

        public static Answer Call(string method, string path, string body = null)
        {
            // JSON keys must match Answer's member names; keys absent from the reply leave their
            // fields at default values.
            using (HttpWebResponse response = Request(method, path, body))
                return (Answer)new DataContractJsonSerializer(typeof(Answer)).ReadObject(response.GetResponseStream());
        }

        public static string Json(string xml, string filename = null)
        {
            var text = new StringBuilder("{\"xml\":\"");
            foreach (char c in xml)
                text.Append(c == '"' || c == '\\' ? "\\" + c : c < ' ' ? string.Format("\\u{0:x4}", (int)c) : c.ToString());
            // Closes the string and adds filename, when given, without escaping: Json("<a/>",
            // "c.xml") gives {"xml":"<a/>","filename":"c.xml"}.
            return text.Append(filename == null ? "\"}" : "\",\"filename\":\"" + filename + "\"}").ToString();
        }
    }

    [DataContract]
    public class Answer
    {
        [DataMember] public string Message;
        [DataMember] public bool Success;
        [DataMember] public int Version;
        [DataMember] public string SignedXml;
    }

    [CollectionDefinition("program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture> { }
}
