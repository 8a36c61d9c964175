/*
 * Converts between a Uri's query part and a string dictionary in both directions. Parsing rejects
 * a parameter that lacks a key or value, and rejects a key that appears twice. Building writes the
 * pairs in dictionary order. Keys and values are not decoded or escaped in either direction.
 */
using System;
using System.Collections.Generic;

namespace Velrano.CommonUtilities.Net
{
    public static class HttpQueryHelper
    {
        public static IDictionary<string, string> ParseToQueryDictionary(this Uri url)
        {
            var query = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(url.Query))
            {
                return query;
            }

            // Uri.Query keeps its leading '?', so '?' is split on along with '&', and empty
            // entries are dropped. For example, "?a=1&b=2" gives "a=1" and "b=2", and "?a=1&&b=2"
            // gives the same two entries.
            var parames = url.Query.Split(new[] { '?', '&' }, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                foreach (var param in parames)
                {
                    var paramKV = param.Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                    // Exactly one key and one value must remain. "a=" and "=1" each leave one
                    // part, and "a=1=2" leaves three, so all of them throw.
                    if (paramKV.Length == 2)
                    {
                        query.Add(paramKV[0], paramKV[1]);
                    }
                    else
                    {
                        throw new ArgumentException("Invalid query string. Missing key/value pair. [Query=" + url.Query + "]", nameof(url));
                    }
                }
            }
            catch (ArgumentException e) when (e.ParamName != nameof(url))
            {
                // Only the dictionary's duplicate key lands here; the "missing pair" exception
                // raised above names url and passes through with its own message.
                throw new ArgumentException("Query parameter is duplicated", e);
            }

            return query;
        }

        /// <summary>
        /// An empty dictionary gives an empty string rather than a lone '?'. Each value is
        /// formatted through string.Format.
        /// </summary>
        public static string ParseToQueryString(IDictionary<string, object> queryDictionary)
        {
            if (queryDictionary.Count == 0)
            {
                return string.Empty;
            }

            string queryString = string.Empty;
            foreach (var pair in queryDictionary)
            {
                // The first pair gets '?' and every later pair gets '&'. For example, {a:1, b:"x"}
                // becomes "?a=1&b=x".
                if (string.IsNullOrEmpty(queryString))
                {
                    queryString += string.Format("?{0}={1}", pair.Key, pair.Value);
                }
                else
                {
                    queryString += string.Format("&{0}={1}", pair.Key, pair.Value);
                }
            }
            return queryString;
        }

    }
}
