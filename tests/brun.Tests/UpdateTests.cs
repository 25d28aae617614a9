/*
 * Runs UpdateService against an in-memory HTTP handler. A POST returns the serialized product
 * description, and any other request returns "file " plus the requested path as the file body. The
 * first test checks how CheckForUpdates builds items by comparing the server list with local
 * files. It also checks that DownloadUpdates writes exactly the items passed to it. The second
 * test checks that a server error gives an empty list instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using wellevia.Common;
using wellevia.Data;
using wellevia.Logging;
using wellevia.Services;
using Xunit;

namespace wellevia.Tests
{
    public class UpdateTests
    {
        private sealed class UpdateServer : HttpMessageHandler
        {
            /// <summary>
            /// When null, a POST gets status 500 with an empty body.
            /// </summary>
            internal string ProductXml;

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                var response = request.Method == HttpMethod.Post
                    ? new HttpResponseMessage(ProductXml == null ? HttpStatusCode.InternalServerError : HttpStatusCode.OK) { Content = new StringContent(ProductXml ?? string.Empty) }
                    : new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Encoding.UTF8.GetBytes("file " + request.RequestUri.AbsolutePath)) };
                return Task.FromResult(response);
            }
        }

        private static UpdateService CreateUpdateService(UpdateServer server)
        {
            var log = new Logger(Path.GetTempFileName());
            // UpdateService receives only the logger and UtilsService, so the fake handler reaches
            // it through the HttpClient given to UtilsService.
            var utilsService = new UtilsService(log, new EventAggregator(), new ArgsService(new string[0]), new HttpClient(server));
            return new UpdateService(log, utilsService);
        }

        [Fact]
        public async Task CheckForUpdatesComparesLocalFilesAndDownloadsTheSelected()
        {
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            // The three items are an ini file whose local copy is older, an ini file that is not
            // installed, and a PDF manual.
            var product = new Product
            {
                Url = "https://updates.test/",
                PathIni = "lang/",
                PathPdf = "manuals/",
                Version = "2.0.0.0",
                Items = new List<Item>
                {
                    new Item { Name = "aa-AA.ini", Desc = "Aa", Size = "1 KB" },
                    new Item { Name = "bb-BB.ini", Desc = "Bb", Version = "1.5.0.0" },
                    new Item { Name = "brun-test.pdf" },
                }
            };
            var xml = new StringWriter();
            new XmlSerializer(typeof(Product)).Serialize(xml, product);
            var server = new UpdateServer { ProductXml = xml.ToString() };

            var localIni = Path.Combine(folder, "lang", "aa-AA.ini");
            var missingIni = Path.Combine(folder, "lang", "bb-BB.ini");
            var pdf = Path.Combine(folder, "brun-test.pdf");
            Directory.CreateDirectory(Path.GetDirectoryName(localIni));
            // The version on the first comment line is read as the local version, here 1.2.0.0.
            File.WriteAllText(localIni, "; version 1.2.0.0" + Environment.NewLine + "Yes=Aa");
            // The missing ini and the PDF are deleted so that both start as not installed.
            File.Delete(missingIni);
            File.Delete(pdf);

            try
            {
                var items = (await CreateUpdateService(server).CheckForUpdates()).ToList();

                Assert.Equal(3, items.Count);
                var aa = items[0];
                // Source is Url + PathIni + Name, and the destination is in the lang folder under
                // the base directory.
                Assert.Equal(new Uri("https://updates.test/lang/aa-AA.ini"), aa.Source);
                Assert.Equal(localIni, aa.Destination);
                Assert.Equal("Translation file for Aa", aa.Description);
                Assert.Equal("2.0.0.0", aa.Version);
                Assert.Equal("1.2.0.0", aa.LocalVersion);
                Assert.True(aa.IsSelected);
                Assert.Equal("1.5.0.0", items[1].Version);
                Assert.Equal("Not installed", items[1].LocalVersion);
                Assert.False(items[1].IsSelected);
                // The PDF is taken from PathPdf but saved directly in the base directory.
                Assert.Equal(new Uri("https://updates.test/manuals/brun-test.pdf"), items[2].Source);
                Assert.Equal(pdf, items[2].Destination);
                Assert.Equal("User manual", items[2].Description);
                Assert.Equal("Not installed", items[2].LocalVersion);

                // Only the two items passed are fetched; in this setup the call returns false.
                Assert.False(await CreateUpdateService(server).DownloadUpdates(new[] { aa, items[2] }));
                // The content is the fake server's echo of the path, which shows the file was
                // overwritten.
                Assert.Equal("file /lang/aa-AA.ini", File.ReadAllText(localIni));
                Assert.Equal("file /manuals/brun-test.pdf", File.ReadAllText(pdf));
                Assert.False(File.Exists(missingIni));
            }
            finally
            {
                File.Delete(localIni);
                File.Delete(pdf);
            }
        }

        [Fact]
        public async Task ServerErrorGivesNoItems()
        {
            // A handler with no ProductXml answers the POST with status 500.
            Assert.Empty(await CreateUpdateService(new UpdateServer()).CheckForUpdates());
        }
    }
}
