/*
 * End-to-end tests of the fixture's HTTP service on localhost:24587, each sending a request and
 * reading the JSON answer through ProgramFixture.Call. Tests that inspect the task queue drain it
 * first, because the queue is shared with every other test in the collection.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml;
using Xunit;

namespace IxriVan.Tests
{
    [Collection("program")]
    public class HttpServerTests
    {
        private const string Document = "<TransitDeclaration xmlns:cat_ru=\"urn:cat_ru\"><cat_ru:DocumentID>D-1</cat_ru:DocumentID><Data>Проверка</Data></TransitDeclaration>";

        [Fact]
        public void R0AnswersTheMinorPartOfTheVersion()
        {
            // Version comes from the assembly that holds SeldarexHelper, minor part only, so
            // 1.7.x.x would answer 7.
            Answer answer = ProgramFixture.Call("GET", "/r0");

            Assert.True(answer.Success);
            Assert.Equal(typeof(SeldarexHelper).Assembly.GetName().Version.Minor, answer.Version);
        }

        [Fact]
        public void R1AndR4WithFilenameQueueSignAndSave()
        {
            ProgramFixture.Drain();

            // /r1 takes the document URL and the target filename as escaped query parameters; it
            // only queues work, so it reports success before any signing happens.
            Assert.True(ProgramFixture.Call("GET", "/r1?url=" + Uri.EscapeDataString("http://host/in/a.xml") + "&filename=" + Uri.EscapeDataString("http://host/out/b.xml")).Success);
            Assert.True(ProgramFixture.Call("POST", "/r4", ProgramFixture.Json("<a/>", "c.xml")).Success);

            // Queue order follows request order: the /r1 task carries XmlUrl, and the /r4 task
            // carries the posted XML.
            var tasks = ProgramFixture.Drain().Where(t => t.Kind == UiTaskKind.SignAndSave).ToList();
            Assert.Equal(2, tasks.Count);
            Assert.Equal("http://host/in/a.xml", tasks[0].XmlUrl);
            Assert.Equal("http://host/out/b.xml", tasks[0].Filename);
            Assert.Equal("<a/>", tasks[1].Xml);
            Assert.Equal("c.xml", tasks[1].Filename);
        }

        [Fact]
        public void R4WithMalformedJsonFails()
        {
            // The body is cut off after the first key, so it is not valid JSON.
            Assert.False(ProgramFixture.Call("POST", "/r4", "{\"xml\":").Success);
        }

        [Fact]
        public void R3WithUnreachableUrlFailsAndLogs()
        {
            ProgramFixture.Drain();

            // Nothing listens on port 1, so the download fails; the failure is both returned in
            // the answer and queued as a log message.
            Answer answer = ProgramFixture.Call("GET", "/r3?url=" + Uri.EscapeDataString("http://localhost:1/doc.xml"));

            Assert.False(answer.Success);
            Assert.Null(answer.SignedXml);
            Assert.Contains(ProgramFixture.Drain(), t => t.Message != null && t.Message.StartsWith("Ошибка при получении XML-файла"));
        }

        [Fact]
        public void R1WithoutUrlFailsAndTheServiceGoesOn()
        {
            Assert.False(ProgramFixture.Call("GET", "/r1").Success);
            Assert.True(ProgramFixture.Call("GET", "/r0").Success);
        }

        [Fact]
        public void UnknownPathAnswers404WithThePathEncodedAndOptionsThePreflightHeader()
        {
            // The & in the query must come back as &amp; in the HTML body of the 404 page.
            using (HttpWebResponse response = ProgramFixture.Request("GET", "/r9?a=1&b=2"))
            {
                Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
                Assert.Contains("<div>Path: /r9?a=1&amp;b=2</div>", new System.IO.StreamReader(response.GetResponseStream()).ReadToEnd());
            }
            // A preflight request must allow the Content-Type header that the JSON POST sends.
            using (HttpWebResponse response = ProgramFixture.Request("OPTIONS", "/r4"))
                Assert.Equal("Content-Type", response.Headers["Access-Control-Allow-Headers"]);
        }

        [Fact]
        public void R4SignsTheDocument()
        {
            // Without a filename, /r4 signs at once and returns the result in SignedXml instead of
            // queueing a save.
            Answer answer = ProgramFixture.Call("POST", "/r4", ProgramFixture.Json(Document));

            Assert.True(answer.Success, answer.Message);
            // The reference points at the value of cat_ru:DocumentID, which is D-1.
            Assert.Contains("<Reference URI=\"#D-1\">", answer.SignedXml);
            Assert.Equal(0, new Crypto.SignedXml().VerifyXml(answer.SignedXml, "SID-D-1", 0));
        }

        [Fact]
        public void R3SignsTheDownloadedDocument()
        {
            using (var listener = new HttpListener())
            {
                // A second listener on 24588 plays the remote server and answers exactly one
                // request with Document.
                listener.Prefixes.Add("http://localhost:24588/");
                listener.Start();
                listener.BeginGetContext(result =>
                {
                    HttpListenerResponse response = listener.EndGetContext(result).Response;
                    byte[] data = System.Text.Encoding.UTF8.GetBytes(Document);
                    response.OutputStream.Write(data, 0, data.Length);
                    response.Close();
                }, null);

                Answer answer = ProgramFixture.Call("GET", "/r3?url=" + Uri.EscapeDataString("http://localhost:24588/doc.xml"));

                Assert.True(answer.Success, answer.Message);
                Assert.Equal(0, new Crypto.SignedXml().VerifyXml(answer.SignedXml, "SID-D-1", 0));
            }
        }
    }
}
