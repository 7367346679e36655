/*
 * Repeats a request function while the failure wraps a web exception and a retry policy agrees.
 * WebRequestRetrier2 takes the policy as an IRetryWebRequestStrategy and, before each attempt,
 * waits on a synchronisation primitive and then a call throttler. WebRequestRetrier takes a
 * callback given the attempt number and parsed details, and has factories for a fixed delay on one
 * status code and for exponential back-off. Both record each web exception and rethrow the failure
 * once retries run out.
 */
using System;
using System.Diagnostics;
using System.Net;
using APIConnectorInterfaces.Interfaces;
using APIConnectorInterfaces.HTTP_and_Authorisation.Retry;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorInterfaces.SynchronisationAndThrottling;
using System.Collections.Generic;
using System.Linq;

namespace APIConnectorInterfaces.HTTP_and_Authorisation
{

    public class WebRequestRetrier2<T>
    {
        /// <summary>
        /// With the loop bound _maxRetries + 1 this allows up to six attempts.
        /// </summary>
        private int _maxRetries = 5;

        public IList<Exception> Exceptions { get; private set; }

        public T Run(IRetryWebRequestStrategy retryStrategy, Func<T> requestor,ICallThrottler callThrottler, ISynchronisationPrimitive callSynchroniser)
        {
            // Reset at the start of each Run, so it lists only the web exceptions from the latest
            // call.
            Exceptions = new List<Exception>();
          
            for (int r = 0; r < _maxRetries + 1; r++)
            {
                int attempt = r + 1;
                Stopwatch sw = new Stopwatch();
                try
                {
                    // The synchroniser is taken before the throttler waits, so throttling time is
                    // spent holding it; finally releases it after each attempt, but only once the
                    // catch block, including the strategy's retry decision and any sleep it makes,
                    // has finished.
                    callSynchroniser.Wait();

                    callThrottler.Wait();

                    // Started only after both waits, so the elapsed time given to the strategy
                    // covers the request itself and not time spent queued or throttled.
                    sw.Start();
                    return requestor();
                }
                catch (Exception e)
                {
                    var webex =WebExceptionDetails.FindAndParseWebException(e);
                    // Exceptions that do not wrap a web exception are rethrown at once without
                    // asking the strategy.
                    if (webex == null) throw;
                    Exceptions.Add(webex.WebException);
                   
                    // On the final attempt the strategy is not consulted and the exception is
                    // rethrown; with _maxRetries 5, attempt 6 fails straight through.
                    if (attempt < _maxRetries + 1 && retryStrategy.ShouldRetry(sw.Elapsed, webex.WebException)) continue;
                    else throw;
                }
                finally
                {
                    callSynchroniser.Release();
                }
            }
            throw Exceptions.Last();
        }

    }
    public class WebRequestRetrier<T>
    {
        /// <summary>
        /// Counts every call to the request function across all Run calls on this instance;
        /// Exceptions likewise accumulates and is never cleared.
        /// </summary>
        public int Attempts { get; private set; }
        public readonly IList<WebException> Exceptions = new List<WebException>();

        private readonly Func<int, WebExceptionDetails, bool> _shouldRetryCheck;
        private readonly int _maxRetries;
       
        private readonly ILogger _logger;
        
        public WebRequestRetrier(int maxRetries,ILogger logger,Func<int,WebExceptionDetails,bool> shouldRetryCheck)
        {
            // maxRetries must be at least 1, which allows up to maxRetries + 1 attempts in Run.
            if (maxRetries < 1) throw new ArgumentException(@"maxRetries should be > 0");

            this._shouldRetryCheck = shouldRetryCheck;
            _maxRetries = maxRetries;
            _logger = logger;
        }

        /// <summary>
        /// Allows one retry, after sleeping sleep milliseconds, only when the failure's HTTP status
        /// equals httpCode; a null status never matches.
        /// </summary>
        public static WebRequestRetrier<T> GetDelayedRetry(ILogger logger, int httpCode, int sleep = 2 * 1000)
        {
            return new WebRequestRetrier<T>(1, logger, (attempt, we) =>
                {
                    if (we.StatusCode == httpCode)
                    {
                        System.Threading.Thread.Sleep(sleep);
                        return true;
                    }
                    return false;
                });
        }

        public static WebRequestRetrier<T> GetExponentialBackOff(ILogger logger, int noRetries, int[] codesToRetryOn)
        {
            List<int> codes = new List<int>(codesToRetryOn);
            Random random = new Random();

            return new WebRequestRetrier<T>(noRetries, logger, (attempt, we) =>
                {
                    // Every failure is logged, including ones that will not be retried; only
                    // statuses in codesToRetryOn lead to a sleep and a retry.
                    logger.Warn(@"WebRequestRetrier_GetExponentialBackOff",we.WebException,@"Failed on attempt "+attempt);
                    if (we.StatusCode != null && codes.Contains(we.StatusCode.Value))
                    {
                        // The wait is 2^(attempt-1) seconds plus 0 to 999 ms of random jitter:
                        // attempt 1 waits 1000 to 1999 ms, attempt 3 waits 4000 to 4999 ms.
                        double m = Math.Pow(2.0, (attempt - 1)) * 1000 + random.Next(0,1000);
                        logger.Warn(@"WebRequestRetrier_GetExponentialBackOff",@"Will wait "+ m +" and try again.");
                        System.Threading.Thread.Sleep((int) m);
                        return true;
                    }
                    return false;
                });
        }

        /// <summary>
        /// will call <see cref="_shouldRetryCheck"/> to determine whether to retry the request
        /// </summary>
        /// <param name="makeRequestFunction"></param>
        /// <returns></returns>
        public T Run(Func<T> makeRequestFunction)
        {
            for (int r = 0; r < _maxRetries + 1; r++)
            {
                int attempt = r + 1;
                try
                {
                    Attempts++;
                    return makeRequestFunction();
                }
                catch (Exception e)
                {
                    _logger.Warn(this, e, @"Failed on attempt " + attempt);

                    var webex = WebExceptionDetails.FindAndParseWebException(e);
                    if (webex == null) throw;

                    Exceptions.Add(webex.WebException);
                    // The callback is called only while attempt is below _maxRetries + 1, and it
                    // may sleep before returning true.
                    if (attempt < _maxRetries + 1 && _shouldRetryCheck(attempt,webex)) continue;
                    else throw;
                }
            }
            throw Exceptions.Last();
        }
    }
}
