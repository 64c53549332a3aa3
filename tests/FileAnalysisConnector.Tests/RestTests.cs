/*
 * Checks the REST layer without a network: how a request handles status codes from a client that
 * answers with a fixed code, the server URI check in the protection config, and the length limits
 * a notification applies to its text.
 */
using FileAnalysisConnector.Exception;
using FileAnalysisConnector.Rest;
using FileAnalysisConnector.Rest.CbEP;
using RestSharp;
using System;
using System.Net;
using Xunit;

namespace FileAnalysisConnector.Tests
{
    public class RestTests
    {
        /// <summary>
        /// Answers every request with one status code, without a server.
        /// </summary>
        private class AnsweringClient : RestClient
        {
            private readonly HttpStatusCode status;

            public AnsweringClient(HttpStatusCode status)
            {
                this.status = status;
            }

            /// <summary>
            /// Builds the response locally with the given status and the sent request, so no HTTP
            /// call happens.
            /// </summary>
            public override IRestResponse Execute(IRestRequest request) =>
                new RestResponse { Request = request, StatusCode = status };
        }

        /// <summary>
        /// 404 passes because the request lists it as expected, while 101 is expected to throw the
        /// same error as a 5xx rather than pass as success.
        /// </summary>
        [Theory]
        [InlineData(404, null)]
        [InlineData(403, typeof(ClientErrorException))]
        [InlineData(503, typeof(ServerErrorException))]
        [InlineData(101, typeof(ServerErrorException))]
        public void Execute_ReturnsExpectedCodesAndThrowsOnErrorsAndInformationalCodes(int status, Type expected)
        {
            var request = new RestRequestForStatusCodes("resource", Method.GET)
                { ExpectedStatusCodes = { HttpStatusCode.NotFound } };

            // Record.Exception returns null when nothing is thrown, which matches the null
            // expected type of the 404 case.
            var thrown = Record.Exception(() => request.Execute(new AnsweringClient((HttpStatusCode)status)));

            Assert.Equal(expected, thrown?.GetType());
        }

        [Fact]
        public void Validate_RefusesAServerUriWithoutHttp()
        {
            var config = new ProtectionConfig { ServerUri = "server.test:443", ServerToken = "token" };

            // ThrowsAny accepts any derived exception type, so only the message is pinned.
            var error = Assert.ThrowsAny<System.Exception>(() => config.Validate());

            Assert.Equal("Server URI must be of the form http[s]://your.cbep.server[:port]", error.Message);
        }

        [Fact]
        public void Notification_CutsLongTextToTheServersLimits()
        {
            var notification = new Notification
            {
                TargetOs = new string('o', 300), Anomaly = new string('a', 3000), MalwareName = new string('m', 3000)
            };

            Assert.Equal((255, 2047, 2047),
                (notification.TargetOs.Length, notification.Anomaly.Length, notification.MalwareName.Length));
        }
    }
}
