/*
 * Drives HttpFuncs against a local HttpFileServer started on a free port, with a temp folder for
 * downloads and upload sources. Files written into the server's Root are served under files/,
 * uploads land in Root, and the form and echo paths send back what was posted. Each test can
 * therefore compare what HttpFuncs sent or wrote with the bytes on the other side. xUnit builds a
 * new instance for each test and calls Dispose afterwards, so every test gets its own server and
 * listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PelteTor.DataDef;
using PelteTor.Stubs;
using Xunit;
using static PelteTor.Common.Tests.TestLib;

namespace PelteTor.Common.Tests
{
    public class HttpFuncsTests : IDisposable
    {
        /// <summary>
        /// The server starts listening in its constructor, so it is serving before the test body
        /// runs.
        /// </summary>
        private HttpFileServer _server = new HttpFileServer(FreePort());
        private string _dir = TempDir();

        public void Dispose()
        {
            _server.Dispose();
        }

        /// <summary>
        /// Writes size random bytes into the server's Root under name and returns them for
        /// comparison; seeding Random with size makes the content repeat for equal sizes.
        /// </summary>
        private byte[] Serve(string name, int size)
        {
            byte[] data = new byte[size];
            new Random(size).NextBytes(data);
            File.WriteAllBytes(Path.Combine(_server.Root, name), data);
            return data;
        }

        [Fact]
        public void UrlEncodeAndDecode_RoundTrip()
        {
            // The text mixes a space, plus, percent, a non-ASCII character and the form separators
            // slash, equals and ampersand.
            string text = "a b+c%d 中/=&";

            string encoded = HttpFuncs.UrlEncode(text);

            Assert.DoesNotContain(" ", encoded);
            // A plus must not survive encoding, since form decoding reads a plus as a space.
            Assert.DoesNotContain("+", encoded);
            Assert.Equal(text, HttpFuncs.UrlDecode(encoded));
        }

        [Fact]
        public void CreatePostHttpResponse_PostsTheForm()
        {
            var resp = HttpFuncs.CreatePostHttpResponse(_server.Url + "form", new Dictionary<string, string> { { "a", "1" }, { "b", "x" } });

            // The form path answers the decoded fields as a JSON object, so equality shows that
            // both keys and values arrived intact.
            var fields = JsonConvert.DeserializeObject<Dictionary<string, string>>(HttpFuncs.GetResponseString(resp));

            Assert.Equal(new Dictionary<string, string> { { "a", "1" }, { "b", "x" } }, fields);
        }

        [Fact]
        public void HttpDownload_WritesTheFile_WithOrWithoutAFolder_OrFailsOnAMissingOne()
        {
            byte[] data = Serve("data.bin", 3000);
            int size = 0;

            // The test never creates the sub folder, so HttpDownload is expected to make it.
            var ok = HttpFuncs.HttpDownload(_server.Url + "files/data.bin", _dir + "sub/data.bin", ref size, CancellationToken.None);
            var missing = HttpFuncs.HttpDownload(_server.Url + "files/none.bin", _dir + "none.bin", ref size, CancellationToken.None);
            string bare = Guid.NewGuid().ToString("N") + ".bin";
            // A bare name has no folder part and lands in the working directory; the file is
            // deleted after the check.
            var noDir = HttpFuncs.HttpDownload(_server.Url + "files/data.bin", bare, ref size, CancellationToken.None);

            Assert.True(ok.Result);
            Assert.Equal(data, File.ReadAllBytes(_dir + "sub/data.bin"));
            Assert.True(noDir.Result);
            Assert.Equal(data, File.ReadAllBytes(bare));
            File.Delete(bare);
            // The same size variable runs through all three calls, two of which succeed, and must
            // end at 2.
            Assert.Equal(2, size);
            Assert.False(missing.Result);
            // The server's 404 status must appear in the failed result's Info.
            Assert.Contains("404", missing.Info);
        }

        [Fact]
        public void HttpDownloadWithParam_PostsTheParamsAndWritesTheFile()
        {
            byte[] data = Serve("p.bin", 1500);
            int size = 0;

            // The form field file names the wanted file in Root; q.bin is absent, so that call
            // gets a 404 and false.
            bool ok = HttpFuncs.HttpDownloadWithParam(_server.Url + "files", _dir + "p.bin", new Dictionary<string, string> { { "file", "p.bin" } }, ref size, CancellationToken.None);
            bool missing = HttpFuncs.HttpDownloadWithParam(_server.Url + "files", _dir + "q.bin", new Dictionary<string, string> { { "file", "q.bin" } }, ref size, CancellationToken.None);

            Assert.True(ok);
            Assert.Equal(data, File.ReadAllBytes(_dir + "p.bin"));
            Assert.False(missing);
        }

        [Fact]
        public async Task HttpUpload_StoresTheFile_OrReportsTheStatus()
        {
            // Non-ASCII text shows that the multipart upload carries the file's bytes unchanged.
            File.WriteAllText(_dir + "src.txt", "色谱数据 1,2,3");

            var ok = await HttpFuncs.HttpUpload(_server.Url + "upload", _dir + "src.txt", "up.txt");
            var error = await HttpFuncs.HttpUpload(_server.Url + "nowhere", _dir + "src.txt", "up.txt");

            Assert.True(ok.Result);
            Assert.Equal("up.txt stored successfully", ok.Info);
            Assert.Equal("色谱数据 1,2,3", File.ReadAllText(Path.Combine(_server.Root, "up.txt")));
            Assert.False(error.Result);
            // A path the server does not know answers 404, which HttpUpload is expected to report
            // as the URL, a space, Error: and the status name.
            Assert.Equal(_server.Url + "nowhere Error:NotFound", error.Info);
        }

        [Fact]
        public void UploadRequest_StoresTheFile_AndLooksForTheAnswerWord()
        {
            byte[] data = new byte[10000];
            new Random(1).NextBytes(data);
            File.WriteAllBytes(_dir + "raw.bin", data);
            int progress = 0;

            int found = HttpFuncs.Upload_Request(_server.Url + "upload", _dir + "raw.bin", "saved.bin", ref progress, "DX01");
            // The second call is expected to return 0 where the first returns 1; the two calls
            // pass different values in the last argument slots.
            int notFound = HttpFuncs.Upload_Request(_server.Url + "upload", _dir + "raw.bin", "again.bin", ref progress, "", "nothing-like-this");

            Assert.Equal(1, found);
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(_server.Root, "saved.bin")));
            Assert.Equal(0, notFound);
        }

        [Fact]
        public async Task JsonCalls_RoundTripAnObject()
        {
            var msg = new RespMsg { Result = true, Info = "温度", Msg = "m" };
            string json = JsonConvert.SerializeObject(msg);
            // The same JSON is posted to echo, which returns it as sent, and saved as msg.json for
            // the GET, so all three calls must give an object that serializes back to the same
            // text.
            File.WriteAllText(Path.Combine(_server.Root, "msg.json"), json);

            var posted = await HttpFuncs.HttpPostAsync<RespMsg>(_server.Url + "echo", json);
            // The method name is given in lower case here and in upper case below.
            var api = HttpFuncs.HttpApi<RespMsg>(_server.Url + "echo", json, "post");
            var got = HttpFuncs.HttpApi<RespMsg>(_server.Url + "files/msg.json", "", "GET");

            Assert.All(new[] { posted, api, got }, a => Assert.Equal(json, JsonConvert.SerializeObject(a)));
            // With string as the type, the echoed body must come back as the raw JSON text.
            Assert.Equal(json, HttpFuncs.HttpApi<string>(_server.Url + "echo", json, "POST"));
        }
    }
}
