/*
 * Runs a request function, retrying web failures under a caller policy. Run allows up to
 * maxRetries + 1 attempts; an exception without web details is rethrown at once, while each web
 * failure is recorded in Exceptions and, if another attempt remains, offered to the policy, which
 * also does any waiting. The factories build common policies: one retry after a fixed pause for a
 * single status code, or exponential backoff for a list of codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace APIConnectorInterfaces.HTTP_and_Authorisation.Retry
{

    public class WebRequestRetrier<T>
    {
        private readonly Func<int, WebExceptionDetails, bool> _shouldRetryCheck;
        private readonly int _maxRetries;
        private readonly ILogger _logger;

        public static WebRequestRetrier<T> GetDelayedRetry(ILogger logger,int httpCode, int sleep = 2000)
        {
            return new WebRequestRetrier<T>(1, logger, (attempt, we) =>
            {
                if (we.StatusCode == httpCode)
                {
                    System.Threading.Thread.Sleep(sleep);
                    return true;
                }
                else
                {
                    return false;
                }
                                            
            });
        }

        /// <summary>
        /// Pause doubles per attempt: attempt 1 waits 1000 ms plus up to 999 ms of jitter, attempt
        /// 3 waits 4000 ms plus jitter; a missing or unlisted status code stops retrying.
        /// </summary>
        public static WebRequestRetrier<T> GetExponentialBackOff(ILogger logger, int noRetries, int[] codesToRetryOn)
        {
            var codes = codesToRetryOn.ToList();
            Random rnd = new Random();
            return new WebRequestRetrier<T>(noRetries, logger, (int attempt, WebExceptionDetails we) =>
            {

                logger.Warn("WebRequestRetrier_GetExponentialBackOff", we.WebException, "Failed on attempt "+attempt);

                if (we.StatusCode != null && codes.Contains((int)we.StatusCode))
                {
                    //   Wait = base ^ retryCount + random number of milliseconds (less than 1000)

                    double wait = Math.Pow(2, attempt - 1) * 1000 + rnd.Next(0, 1000);

                    logger.Warn("WebRequestRetrier_GetExponentialBackOff", "Will wait " + wait + " and try again.");

                    System.Threading.Thread.Sleep((int)wait);
                    return true;
                }
                else
                {
                    return false;
                }
            });
        }

        /// <summary>
        /// Counts calls to the request function; neither it nor Exceptions is reset between Run
        /// calls.
        /// </summary>
        public int Attempts { get; private set; }

        public readonly IList<WebException> Exceptions = new List<WebException>();

        public WebRequestRetrier(int maxRetries, ILogger logger, Func<int,WebExceptionDetails, bool> shouldRetryCheck)
        {
            if (maxRetries < 1)
            {
                throw new ArgumentException("maxRetries should be > 0");
            }

            _shouldRetryCheck = shouldRetryCheck;
            _maxRetries = maxRetries;
            _logger = logger;
        }

        public T Run(Func<T> makeRequestFunction)
        {
            for (int i = 0; i < _maxRetries + 1; i++)
            {
                int attempt = i + 1;

                try
                {
                    Attempts += 1;
                    return makeRequestFunction();

                }
                catch (Exception ex)
                {
                    _logger.Warn(this,ex,"Failed on attempt "+attempt);

                    var details = WebExceptionDetails.FindAndParseWebException(ex);

                    if (details == null)
                    {
                        throw;
                    }

                    this.Exceptions.Add(details.WebException);

                    // With maxRetries 2 the policy is consulted after attempts 1 and 2; a failure
                    // on attempt 3 is rethrown without asking.
                    if ((attempt < (_maxRetries + 1) && _shouldRetryCheck(attempt,details)))
                    {
                        continue;
                    }

                    throw;
                }
            }

            // never reached.
            throw this.Exceptions.Last();
        }
    }

}
