/*
 * Wraps Web API controller actions so that each call is logged at start and finish, and its
 * outcome becomes an HTTP response. Results pass to PrepareResponse, and any exception is turned
 * by HandleException into a JSON ApplicationError body with a status code. The sync and async
 * entry points both route into a shared Impl pair that differs only in whether the action is
 * awaited. The detailed-error variant sets a flag that lets sensitive exception details into the
 * message. Every error body is built by PrepareErrorResponse, which substitutes __key__
 * placeholders when parameters are given.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Threading.Tasks;
using System.Web.Http;
using Elratix.APSCommon.WebApi.ApsApi;

namespace Elratix.APSCommon.WebApi
{
    public abstract partial class ApiControllerBase : ApiController
    {
        /// <summary>
        /// When msgParams has entries, message has each "__key__" token replaced by its value, and
        /// the raw template and parameters are kept in parametrizedMessage and msgParams; e.g.
        /// "File __name__ missing" with {name: a.txt} becomes "File a.txt missing". With null or
        /// empty msgParams the message is copied as given and those two fields stay null.
        /// </summary>
        protected virtual HttpResponseMessage PrepareErrorResponse(HttpStatusCode code, string message,
            IDictionary<string, string> msgParams = null, string additionalNonlocalizableMessage = "")
        {
            var localizableMessage = message;
            var error = msgParams != null && msgParams.Any() ?
                new ApplicationError
                {
                    code = (int)code,
                    message = msgParams.Aggregate(localizableMessage,
                        (current, param) => current.Replace(string.Format("__{0}__", param.Key), param.Value)),
                    additionalNonlocalizableMessage = additionalNonlocalizableMessage,
                    parametrizedMessage = message,
                    msgParams = msgParams
                } :
                new ApplicationError
                {
                    code = (int)code,
                    message = message,
                    additionalNonlocalizableMessage = additionalNonlocalizableMessage
                };

            // The body is serialized with a fresh JSON formatter, so the error is JSON whatever
            // media type the client asked for.
            return Request.CreateResponse(code, error, new JsonMediaTypeFormatter(), "application/json");
        }

        /// <summary>
        /// Adapts an action that yields only a status code by wrapping it in a
        /// ControllerActionResult, so it shares the same logging and exception mapping.
        /// </summary>
        protected virtual HttpResponseMessage ExecuteControllerAction(
            string methodName, Func<HttpStatusCode> action, params object[] methodParams)
        {
            Func<ControllerActionResult> controllerAction = () => new ControllerActionResult { Code = action() };
            return this.ExecuteControllerAction(methodName, controllerAction, methodParams);
        }

        protected virtual HttpResponseMessage ExecuteControllerAction(
            string methodName, Func<ControllerActionResult> action, params object[] methodParams)
        {
            return this.ExecuteControllerActionImpl(methodName, false, action, methodParams);
        }

        protected virtual async Task<HttpResponseMessage> ExecuteControllerActionAsync(
            string methodName, Func<Task<ControllerActionResult>> action, params object[] methodParams)
        {
            return await this.ExecuteControllerActionImplAsync(methodName, false, action, methodParams);
        }

        /// <summary>
        /// Passes true, so an ExceptionWithSensitiveInfo adds its SensitiveInfo text to the
        /// returned message.
        /// </summary>
        protected virtual HttpResponseMessage ExecuteControllerActionWithDetailedErrorReporting(
            string methodName, Func<ControllerActionResult> action, params object[] methodParams)
        {
            return this.ExecuteControllerActionImpl(methodName, true, action, methodParams);
        }

        /// <summary>
        /// LogFinish with null runs only after PrepareResponse returns; if the action or
        /// PrepareResponse throws, HandleException logs the finish with the exception instead.
        /// </summary>
        private HttpResponseMessage ExecuteControllerActionImpl(string methodName, bool reportErrorSensitiveInfo,
            Func<ControllerActionResult> action, params object[] methodParams)
        {
            try
            {
                LogHelper.LogStart(methodName, methodParams);
                var result = action.Invoke();
                var response = PrepareResponse(result);
                LogHelper.LogFinish(methodName, null);
                return response;
            }
            catch (Exception e)
            {
                return this.HandleException(methodName, reportErrorSensitiveInfo, e);
            }
        }

        /// <summary>
        /// Awaiting inside the try means a faulted task is caught here as well as a synchronous
        /// throw; await rethrows the task's first inner exception rather than its
        /// AggregateException.
        /// </summary>
        private async Task<HttpResponseMessage> ExecuteControllerActionImplAsync(string methodName, bool reportErrorSensitiveInfo,
            Func<Task<ControllerActionResult>> action, params object[] methodParams)
        {
            try
            {
                LogHelper.LogStart(methodName, methodParams);
                var result = await action();
                var response = PrepareResponse(result);
                LogHelper.LogFinish(methodName, null);
                return response;
            }
            catch (Exception e)
            {
                return this.HandleException(methodName, reportErrorSensitiveInfo, e);
            }
        }

        /// <summary>
        /// Tests types in a fixed order and the first match wins: ApsException keeps its own status
        /// code and message, while AggregateException, ExceptionWithSensitiveInfo,
        /// ParametrizedException and any other exception give 500.
        /// </summary>
        private HttpResponseMessage HandleException(string methodName, bool reportErrorSensitiveInfo, Exception e)
        {
            LogHelper.LogFinish(methodName, e);

            var ex = e as ApsApi.ApsException;
            if (ex != null)
            {
                return this.PrepareErrorResponse(ex.Code, ex.Message, null, "");
            }

            var aggregateException = e as AggregateException;
            if (aggregateException != null)
            {
                // Duplicate messages are merged into one entry with an occurrence count
                var exceptionMsg = String.Join(", ",
                                GetAllExceptions(aggregateException)
                                   .Select(exception => exception.Message)
                                   .GroupBy(msg => msg, msg => msg,
                                            (msg, items) => items.Count() != 1
                                                        ? String.Format("{0} ({1} occurences)", msg, items.Count())
                                                        : msg));

                return this.PrepareErrorResponse(HttpStatusCode.InternalServerError, exceptionMsg, null, "");
            }

            var exceptionWithSensitiveInfo = e as ExceptionWithSensitiveInfo;
            if (exceptionWithSensitiveInfo != null)
            {
                var errorMessage = exceptionWithSensitiveInfo.Message;

                // The sensitive part is appended after a newline only on the detailed path;
                // AdditionalInfo is sent in both cases as the non-localizable message.
                if (reportErrorSensitiveInfo)
                {
                    errorMessage += "\n" + exceptionWithSensitiveInfo.SensitiveInfo;
                }

                return this.PrepareErrorResponse(HttpStatusCode.InternalServerError,
                    errorMessage, null, exceptionWithSensitiveInfo.AdditionalInfo);
            }

            var parametrizedException = e as ParametrizedException;
            if (parametrizedException != null)
            {
                // Parameters are passed on so the placeholders are filled and the template and
                // parameters are also returned to the client.
                return this.PrepareErrorResponse(HttpStatusCode.InternalServerError,
                    parametrizedException.Message, parametrizedException.Parameters, "");
            }

            return this.PrepareErrorResponse(HttpStatusCode.InternalServerError, e.Message, null, "");
        }

        /// <summary>
        /// Descends recursively through nested AggregateExceptions and yields only non-aggregate
        /// leaves, depth-first in InnerExceptions order; an aggregate with no inner exceptions
        /// yields nothing.
        /// </summary>
        private IEnumerable<Exception> GetAllExceptions(Exception exception)
        {
            var aggregateException = exception as AggregateException;
            if (aggregateException != null)
            {
                foreach (var ex in
                    aggregateException.InnerExceptions.SelectMany(GetAllExceptions))
                {
                    yield return ex;
                }
                yield break;
            }
            yield return exception;
        }
    }

    /// <summary>
    /// Shape of every error body; the lower-case field names appear as written in the serialized
    /// JSON.
    /// </summary>
    public class ApplicationError
    {
        public int code;
        public string message;
        public string additionalNonlocalizableMessage;
        public string parametrizedMessage;
        public IDictionary<string, string> msgParams;
    }
}
