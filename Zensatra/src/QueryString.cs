using UnityEngine;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine.Networking;

/// <summary>
/// Parse an URI and return a QueryParameters object.
/// It should also handle a few other corner cases as well:
/// - a space accidentally placed at the end of the url will be ignored
/// - if there is a name, but no value (key=) the value is considered to be empty string
/// </summary>
[System.Serializable]
public class QueryParameters
{
    public bool Success = false;
    public string Scheme;
    public string Domain;
    public string Key;
    public string Fragment;
    public Dictionary<string, string> Parameters = new Dictionary<string, string>();

    /// <summary>
    /// Spit out the whole thing as a JSON.
    /// </summary>
    public override string ToString()
    {
        return JsonUtility.ToJson(this);
    }
}

public static class QueryString
{
    /// <summary>
    /// Returns null for null or empty input, else an object whose Success flag tells whether it
    /// parsed.
    /// </summary>
    public static QueryParameters Parse(string queryString)
    {
        if (string.IsNullOrEmpty(queryString))
            return null;

        var parameters = new QueryParameters();

        // Scheme is optional; the host ends at a colon, slash or space, and the part after a colon
        // becomes Key.
        var uriRegex = new Regex(@"^((?<scheme>http[s]?|zensatra):\/)?\/?(?<domain>[^:\/\s]+)([\:](?<key>[^:\/\s]+))?(?<query>(.*))$", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        var match = uriRegex.Match(queryString);
        var queryParam = "";
        if (match.Success)
        {
            parameters.Scheme = match.Groups["scheme"].Value;
            parameters.Domain = match.Groups["domain"].Value;
            parameters.Key = match.Groups["key"].Value;
            queryParam = match.Groups["query"].Value;
            parameters.Success = true;
        }
        else
        {
            parameters.Success = false;
            return parameters;
        }

        // this should separate the domain from the query parameters
        // [url]?[name]=[value]&[name]=[value]

        var qp = queryParam.Split("?".ToCharArray(), 2);
        if ((qp.Length == 2) && (qp[1].Length > 0))
        {
            var items = qp[1].Split("&".ToCharArray (), System.StringSplitOptions.RemoveEmptyEntries);
            foreach (var item in items)
            {
                // Items with more than one equals sign, e.g. a=b=c, are dropped.
                var p = item.Split("=".ToCharArray());
                if (p.Length == 2)
                {
                    var name = p[0];
                    var value = p[1];
                    if (name.Length > 0)
                    {
                        if ((value != null) && (value.Length > 0))
                        {
                            // A repeated name keeps the last value given for it.
                            parameters.Parameters[UnityWebRequest.UnEscapeURL(name)] =
                                UnityWebRequest.UnEscapeURL(value);
                        }
                        else
                        {
                            parameters.Parameters[UnityWebRequest.UnEscapeURL(name)] =
                                string.Empty;
                        }
                    }
                }
            }
        }
        return parameters;
    }
}
