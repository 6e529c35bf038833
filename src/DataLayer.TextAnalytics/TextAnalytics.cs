/*
 * Provides a credentials type that stamps a subscription key header onto each outgoing
 * service-client request. It also defines an immutable value type that pairs analytic text with an
 * integer type and a session id.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Chime.Enums;
using DataLayer.Data;
using Microsoft.Azure.CognitiveServices.Language.TextAnalytics;
using Microsoft.Azure.CognitiveServices.Language.TextAnalytics.Models;
using Microsoft.Rest;
using Newtonsoft.Json;

namespace DataLayer.TextAnalytics
{
    class ApiKeyServiceClientCredentials : ServiceClientCredentials
    {
        private readonly string subscriptionKey;

        public ApiKeyServiceClientCredentials(string subscriptionKey)
        {
            this.subscriptionKey = subscriptionKey;
        }

        public override Task ProcessHttpRequestAsync(HttpRequestMessage request, System.Threading.CancellationToken cancellationToken)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            // The key is added before the base class handles the request, so every request the
            // client sends carries it; a null request is rejected before this point.
            request.Headers.Add("Ocp-Apim-Subscription-Key", subscriptionKey);
            return base.ProcessHttpRequestAsync(request, cancellationToken);
        }
    }

    /// <summary>
    /// Read-only once constructed; a default instance has null text and a zero type and session id.
    /// </summary>
    public struct TextAnalytic{
      private string tempAnalytic;
      private int tempType;
      private int tempSessionid;

      public TextAnalytic(string analytic,int type,int sessionid)
      {
          tempAnalytic=analytic;
          tempType =type;
          tempSessionid = sessionid;

      }
      public string textanalytic
      {
          get { return tempAnalytic; }
      }

      public int type
      {
          get { return tempType; }
      }

      public int sessionid
      {
          get { return tempSessionid; }
      }


  }
}
