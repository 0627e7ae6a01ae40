/*
 * Posts queries to an information service and returns detail links for the matching devices. The
 * constructor builds the query endpoint from the host name and sets credentials. DeviceQuery posts
 * the query as JSON and appends each result's DetailsUrl to the original URL.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System;
using Sellano.Common;
using NLog;

namespace Sellano.vMonitor
{
  public class SolarwindsInfoService
  {
    private string _url;
    private string _queryUrl;

    private static Logger logger = LogManager.GetCurrentClassLogger();
    private readonly HttpInterface _httpInterface;

    public SolarwindsInfoService(string hostName, string username, string password)
    {
      logger.Trace("Solarwinds service starting...");

      _url = hostName;
      Uri uri = new Uri(_url);
      _queryUrl = string.Format("https://{0}:17778/SolarWinds/InformationService/v3/Json/Query", uri.Host);

      _httpInterface = new HttpInterface();
      _httpInterface.Username = username;
      _httpInterface.Password = password;
      _httpInterface.PreAuthenticate = true;
      _httpInterface.SelfSignCertificate = true;
    }

    public List<string> DeviceQuery(string query)
    {
      logger.Trace("{0} started. Parameters: query: ({1})", LogHelper.LogMethod(), query);
      List<string> result = new List<string>();

      try
      {
        // JsonConvert.ToString quotes and escapes the query, so quotes inside it still produce
        // valid JSON.
        string jsonObj = string.Format(@"{{ ""query"":{0} }}", JsonConvert.ToString(query));

        _httpInterface.ContentType = "application/json";
        string resultJSON = _httpInterface.Post(_queryUrl, jsonObj, null);

        JObject resultObj = JObject.Parse(resultJSON);
        foreach (var r in resultObj["results"])
        {
          result.Add(string.Format("{0}{1}", _url, r["DetailsUrl"].ToString()));
        }
        return result;
      }
      catch (Exception ex)
      {
        // Any failure, including a missing results field, is logged and returns an empty list
        // instead of throwing.
        logger.Error(ex, "DeviceQuery: {0}.", ex.Message);
        return new List<string>();
      }
    }
  }
}
