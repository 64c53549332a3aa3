/*
 * Shared request execution for both REST clients. A request runs under a Polly policy, and after
 * each attempt its status is checked against the request's expected codes and the 4xx, 5xx and
 * below-200 ranges. Only ServerErrorException triggers a retry, so server faults can be retried
 * with exponential backoff while client errors surface at once. The header helpers skip headers
 * whose value is null.
 */
using Polly;
using RestSharp;

namespace FileAnalysisConnector.Rest
{
    public static class RestExtensions
    {
        public enum RetryPolicyType { ExponentialBackoff, None }
        /// <summary>
        /// Up to 5 retries after the first attempt, waiting 2^attempt seconds each time: 2, 4, 8,
        /// 16 and 32, or 62 seconds in all, before the last ServerErrorException is rethrown.
        /// </summary>
        public static Policy ExponentialBackoffRetryPolicy
        {
            get
            {
                return Policy
                    .Handle<Exception.ServerErrorException>()
                    .WaitAndRetry(
                        retryCount: 5,
                        sleepDurationProvider: retryAttempt => System.TimeSpan.FromSeconds(System.Math.Pow(2, retryAttempt)));
            }
        }
        public static Policy NoneRetryPolicy
        {
            get
            {
                // Zero retries: the request runs once and any exception propagates.
                return Policy
                    .Handle<Exception.ServerErrorException>()
                    .Retry(retryCount: 0);
            }
        }
        public static IRestRequest AddHeaderIfNotNull(this IRestRequest request, string headerName, string headerValue)
        {
            if (headerValue != null)
                request.AddHeader(headerName, headerValue);
            return request;
        }
        public static IRestClient AddDefaultHeaderIfNotNull(this IRestClient client, string headerName, string headerValue)
        {
            if (headerValue != null)
                client.AddDefaultHeader(headerName, headerValue);
            return client;
        }

        public static IRestResponse Execute(this IRestRequest request, IRestClient client, RetryPolicyType retry = RetryPolicyType.None)
        {
            switch (retry)
            {
                case RetryPolicyType.ExponentialBackoff:
                    return request.Execute(client, ExponentialBackoffRetryPolicy);
                case RetryPolicyType.None:
                    return request.Execute(client, NoneRetryPolicy);
                // Reached only for a value outside the two enum members, and it skips the status
                // check entirely.
                default:
                    return client.Execute(request);
            }
        }
        public static IRestResponse Execute(this IRestRequest request, IRestClient client, Policy retryPolicy)
        {
            return retryPolicy.Execute(() =>
            {
                // The status check runs inside the policy so that a thrown ServerErrorException is
                // what triggers the retry; the same request object is sent again on each attempt.
                var result = client.Execute(request);
                CheckStatusCodeAndThrow(result);
                return result;
            });
        }
        public static IRestResponse<T> Execute<T>(this IRestRequest request, IRestClient client, RetryPolicyType retry = RetryPolicyType.None) where T : new()
        {
            switch (retry)
            {
                case RetryPolicyType.ExponentialBackoff:
                    return request.Execute<T>(client, ExponentialBackoffRetryPolicy);
                case RetryPolicyType.None:
                    return request.Execute<T>(client, NoneRetryPolicy);
                default:
                    return client.Execute<T>(request);
            }
        }

        public static IRestResponse<T> Execute<T>(this IRestRequest request, IRestClient client, Policy retryPolicy) where T : new()
        {
            return retryPolicy.Execute(() =>
            {
                var result = client.Execute<T>(request);
                CheckStatusCodeAndThrow(result);
                return result;
            });
        }

        /// <summary>
        /// Check for and throws an exception based on the valid statuses codes defined
        /// within the Request.
        /// </summary>
        /// <param name="result"></param>
        private static void CheckStatusCodeAndThrow(IRestResponse result)
        {
            // Expected codes are checked first and override the ranges below, so a 404 that
            // SubmitFile marked as expected is returned, not thrown.
            if (result.Request is IRestRequestForStatusCodes request &&
                request.ExpectedStatusCodes.Contains(result.StatusCode))
            {
                // Don't throw any exception here, as the caller has indicated that this code is to be expected.
                return;
            }
            // A 503 gives ServerErrorException, a 404 gives ClientErrorException, and a 200 or 302
            // gives no exception; a status of 0 also falls below 200.
            if ((int)result.StatusCode >= 500)
                throw new Exception.ServerErrorException(result);
            else if ((int)result.StatusCode >= 400)
                throw new Exception.ClientErrorException(result);
            // Required as 1xx statuses aren't covered by the checks above
            else if ((int)result.StatusCode < 200)
                throw new Exception.ServerErrorException(result);
        }
    }
}
