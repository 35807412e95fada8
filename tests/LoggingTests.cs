using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    public class LoggingTests
    {
        [Fact]
        public async Task RequestsAreLoggedToTheServiceIndexButHealthIsNot()
        {
            using var service = new TestService();
            await service.Client.GetAsync("version");
            // The location field is a JSON latitude and longitude pair; the POST's document must
            // then carry it as a geo point whose lat is 51.5.
            var location = new Dictionary<string, string> { ["location"] = "{\"latitude\":51.5,\"longitude\":-0.1}" };
            await service.Client.PostAsync("version", new FormUrlEncodedContent(location));
            await service.Client.GetAsync("health");
            var documents = service.Documents(service.Name);
            // Two documents for three calls: the GET and the POST of version, with the health call
            // not logged.
            Assert.Equal(2, documents.Count);
            var get = documents.Single(document => (string)document["method"] == "GET");
            Assert.Equal("/version", (string)get["path"]);
            Assert.Equal("127.0.0.1", (string)get["userHostAddress"]);
            var post = documents.Single(document => (string)document["method"] == "POST");
            Assert.Equal(51.5, (double)post["geoLocation"]["lat"]);
        }

        [Fact]
        public async Task ErrorResponsesAndExceptionsAreLoggedToTheErrorIndex()
        {
            using var service = new TestService();
            await service.Client.GetAsync("nothing");
            await service.Client.GetAsync("throwmockexception/Exception");
            await service.Client.GetAsync("throwmockexception/GeneralServiceException");
            var documents = service.Documents($"error-{service.Name}");
            Assert.Contains(documents, document => (int)document["statusCode"] == 404);
            Assert.Contains(documents, document => ((string)document["stackTrace"])?.Contains("ThrowMockExceptionModule") == true);
            Assert.Contains(documents, document => document["tags"]?.Values<string>().Contains($"Machine: {Environment.MachineName}") == true
                && ((DateTime)document["timestamp"]).Year > 1);
        }

        [Fact]
        public async Task WithoutRequestLoggingOnlyExceptionsAreLogged()
        {
            using var service = new TestService(logBeforeAndAfterRequests: false);
            await service.Client.GetAsync("nothing");
            await service.Client.GetAsync("throwmockexception/Exception");
            Assert.Empty(service.Documents(service.Name));
            var errors = service.Documents($"error-{service.Name}");
            Assert.NotEmpty(errors);
            Assert.All(errors, error => Assert.Contains("TEST Exception Message", (string)error["stackTrace"]));
        }
    }
}
