/*
 * Tests the updater's HTTP commands and patch downloads against UpdateServer: reading the
 * published products and their patch metadata, failing against a closed address, resuming a
 * partial download from the bytes already on disk, starting over when the server ignores the
 * range, and a download cancelled before it starts. Each handler builds its reply from the
 * request's body or Range header, and the tests check the recorded requests as well as the
 * results. The last test parses a patch's name and version from its file name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Welletec.AU.Models.HTTP;
using Welletec.AU.Models.MSI;
using Welletec.AU.Models.PatchInformationCollection;
using Welletec.AU.ViewModels;
using Welletec.Tests;
using Xunit;

namespace Welletec.AU.Tests
{
    public class UpdateServerTests
    {
        static byte[] Text(string s) => Encoding.UTF8.GetBytes(s);

        [Fact]
        public void CheckForUpdatesReadsPublishedProductsAndTheirPatchMetadata()
        {
            var patch = new PatchInformation
            {
                PatchCode = "{11111111-2222-3333-4444-555555555555}",
                Name = "Update 2",
                Transforms = { new TransformInformation { Filename = @"d1\d2\Name.1.2.3.msp", TargetProductCode = "{A0000000-0000-0000-0000-000000000001}", TargetLanguage = 1049, UpgradeProductVersion = "1.2.3", IsX64 = true } }
            };
            // The product reply mixes text with brace-wrapped GUIDs; only the two codes must come
            // out. Metadata is a JSON array of strings, each one a serialized PatchInformation, so
            // it is encoded twice. Any other request gets an empty array.
            using (var server = new UpdateServer((request, body, response) =>
                body.Contains("Operation=GetPublishProducts") ? Text("2.0{A0000000-0000-0000-0000-000000000001}*none*x{B0000000-0000-0000-0000-000000000002}")
                : body.Contains("ProductCode={A0000000") ? Text(JsonConvert.SerializeObject(new[] { JsonConvert.SerializeObject(patch) }))
                : Text("[]")))
            {
                List<string> products = HTTPCommands.GetPublishProducts(server.Address, "agent-1");
                Assert.Equal(new[] { "{A0000000-0000-0000-0000-000000000001}", "{B0000000-0000-0000-0000-000000000002}" }, products);

                List<PatchInformation> patches = HTTPCommands.GetMetadata(server.Address, "agent-1", products[0]);
                PatchInformation read = Assert.Single(patches);
                Assert.Equal(patch.PatchCode, read.PatchCode);
                TransformInformation transform = Assert.Single(read.Transforms);
                Assert.Equal((1049, "1.2.3", true, @"d1\d2\Name.1.2.3.msp"), (transform.TargetLanguage, transform.UpgradeProductVersion, transform.IsX64, transform.Filename));

                // The second product gets "[]", which gives an empty list.
                Assert.Empty(HTTPCommands.GetMetadata(server.Address, "agent-1", products[1]));
                // A successful run leaves no error.
                Assert.Null(HTTPCommands.HTTPLastError);

                var first = server.Requests[0];
                Assert.Equal("POST", first.Request.HttpMethod);
                Assert.Equal("AgentID=agent-1&Operation=GetPublishProducts", first.Body);
                Assert.StartsWith("WelletecServices/", first.Request.UserAgent);
                // GetMetadata adds ProductCode after AgentID and Operation, with the braces
                // unescaped in the body.
                Assert.Equal("AgentID=agent-1&Operation=GetMetadata&ProductCode={A0000000-0000-0000-0000-000000000001}", server.Requests[1].Body);
                Assert.True(HTTPCommands.GetConnection(server.Address, "agent-1"));
            }
        }

        [Fact]
        public void AnUnreachableServerLeavesAnErrorAndNoProducts()
        {
            string address;
            // The server is disposed as soon as its address is read, so later calls find nothing
            // listening there.
            using (var server = new UpdateServer((request, body, response) => Text(""))) address = server.Address;
            // The failure shows as an empty list and an error text, not as an exception.
            Assert.Empty(HTTPCommands.GetPublishProducts(address, "agent-1"));
            Assert.False(string.IsNullOrEmpty(HTTPCommands.HTTPLastError));
            Assert.False(HTTPCommands.GetConnection(address, "agent-1"));
        }

        [Fact]
        public void PatchDownloadResumesAfterTheBytesAlreadyInTheCache()
        {
            // (i*7) as a byte repeats every 256 values, so an offset wrong by anything other than
            // a multiple of 256 breaks the comparison.
            byte[] content = Enumerable.Range(0, 3000000).Select(i => (byte)(i * 7)).ToArray();
            using (var server = new UpdateServer((request, body, response) =>
            {
                // Reads the start from a header such as "bytes=1000000-" and sends everything from
                // there with 206.
                long from = long.Parse(request.Headers["Range"].Split('=')[1].TrimEnd('-'));
                response.StatusCode = 206;
                return content.Skip((int)from).ToArray();
            }))
            {
                var patch = new PatchTransformInformation { PatchCode = "{" + Guid.NewGuid() + "}" };
                patch.Transform = new TransformInformation { Filename = server.Address + "/patchstorage/d1/d2/Name.1.2.3.msp" };
                // LocalPath's file name is the last part of the URL path, as checked below.
                string folder = Path.GetDirectoryName(patch.LocalPath);
                try
                {
                    Assert.Equal("Name.1.2.3.msp", Path.GetFileName(patch.LocalPath));
                    Directory.CreateDirectory(folder);
                    // One million correct bytes play the part of an earlier, interrupted download.
                    File.WriteAllBytes(patch.LocalPath, content.Take(1000000).ToArray());
                    patch.PatchLenght = content.Length;
                    Assert.Equal(PatchOperationStatus.DownloadPartialComplete, patch.OperationStatus);
                    // With the full length known, 1,000,000 × 100 / 3,000,000 ≈ 33.333333 percent,
                    // compared to six decimal places.
                    Assert.Equal(1000000 * 100d / content.Length, patch.BytesDownloadedPercentage, 6);

                    // DownloadPatch returns before the download ends; the loop checks every 100
                    // ms, for up to 60 seconds.
                    patch.DownloadPatch();
                    for (int i = 0; i < 600 && patch.OperationStatus != PatchOperationStatus.DownloadComplete; i++) Thread.Sleep(100);

                    Assert.Equal(PatchOperationStatus.DownloadComplete, patch.OperationStatus);
                    // The resume asks only for bytes from 1,000,000 on, and the joined file must
                    // equal the whole content.
                    Assert.Equal("bytes=1000000-", server.Requests.Last().Request.Headers["Range"]);
                    Assert.Equal("/patchstorage/d1/d2/Name.1.2.3.msp", server.Requests.Last().Request.Url.AbsolutePath);
                    Assert.Equal(content, File.ReadAllBytes(patch.LocalPath));
                    Assert.Equal(100d, patch.BytesDownloadedPercentage);
                    // The progress file in the patch folder must be gone once the download is
                    // complete.
                    Assert.False(File.Exists(Path.Combine(folder, ".downloadprogress")));
                    // Nothing here can vouch for the file, so it must not pass as signed.
                    Assert.NotEqual(PatchSignCheckStatus.SignatureOK, patch.SignatuireStatus);
                }
                finally { Directory.Delete(folder, true); }
            }
        }

        [Fact]
        public void AResumeTheServerAnswersWithTheWholeFileStartsTheFileOver()
        {
            byte[] content = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
            // Ignores Range and sends all 5000 bytes with status 200.
            using (var server = new UpdateServer((request, body, response) => content))
            {
                string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".msp");
                File.WriteAllBytes(file, content.Take(1000).ToArray());
                try
                {
                    new HTTPCommands().GetPatch(server.Address + "/patchstorage/d1/d2/Name.1.0.0.msp", file, CancellationToken.None);
                    Assert.Equal("bytes=1000-", server.Requests.Single().Request.Headers["Range"]);
                    // Resuming was asked for at 1000, but the whole file came back; writing it
                    // from the start gives 5000 bytes, not 1000 + 5000.
                    Assert.Equal(content, File.ReadAllBytes(file));
                }
                finally { File.Delete(file); }
            }
        }

        [Fact]
        public void ACancelledDownloadWritesNothing()
        {
            using (var server = new UpdateServer((request, body, response) => new byte[5000]))
            {
                string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".msp");
                var progress = new List<PatchOperationStatus>();
                var commands = new HTTPCommands();
                commands.OnDownloadProgressChanged += (s, e) => progress.Add(e.Status);
                try
                {
                    // The token is already cancelled: the file is created but stays empty, no
                    // progress event fires and no error is recorded.
                    commands.GetPatch(server.Address + "/patchstorage/d1/d2/Name.1.0.0.msp", file, new CancellationToken(true));
                    Assert.Equal(0, new FileInfo(file).Length);
                    Assert.Empty(progress);
                    Assert.Null(HTTPCommands.HTTPLastError);
                }
                finally { File.Delete(file); }
            }
        }

        [Fact]
        public void PatchNameAndVersionComeFromTheFileName()
        {
            // "Name.1.2.3.msp" gives the name and version 1.2.3; the folders before it are
            // ignored.
            var info = new ComplexPatchInfo(@"d1\d2\Name.1.2.3.msp");
            Assert.Equal(("Name", new Version(1, 2, 3)), (info.NameId, info.Version));
            // With no version digits, the name comes back empty and the version is 0.0.
            var unparsable = new ComplexPatchInfo("Name.msp");
            Assert.Equal(("", new Version()), (unparsable.NameId, unparsable.Version));
            // The product list ships as a resource; an unknown product is no product of the suite.
            Assert.False(new WelletecProducts().IsWelletec(Guid.NewGuid()));
        }
    }
}
